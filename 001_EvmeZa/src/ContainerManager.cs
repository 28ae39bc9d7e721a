/*
 * Keeps one static archive handle for each of five game archives (media, data, map, music and
 * particles) and reads and writes a few client settings stored in the media archive. Archives are
 * opened either directly through OpenMedia or in the background through TryOpenContainer, whose
 * tasks WaitForOpenAndLock later awaits and checks. The version, locale and language helpers all
 * read from the shared media handle, so one of the two open paths must have finished first.
 * Failures in most members are logged and turned into a default return value rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EvmeZa.Utilities;
using Dallevo.Core.Container;
using Dallevo.Core.Networking.SilkroadSecurityAPI;

namespace EvmeZa
{
    public static class ContainerManager
    {
        /// <summary>
        /// Shared base key passed to every OpenContainerAsync call, alongside the per-archive
        /// password from Config.
        /// </summary>
        private static readonly byte[] baseKey = Convert.FromBase64String("RmF0YXdhcmUgSW5ub3ZhdGlvbiwgSW5jLiDsnbQg7Yyo7YpermEga/snYQg7ISc67mE7Iqk7J2866GcIOuPmeunpO2VmOyYgOyKteuLiOuLpS4==");
        private static Container mediaContainer = null;
        private static Container dataContainer = null;
        private static Container mapContainer = null;
        private static Container musicContainer = null;
        private static Container particlesContainer = null;
        /// <summary>
        /// Background open tasks; a non-null task marks that archive as already requested, so
        /// repeated TryOpenContainer calls for the same name do nothing.
        /// </summary>
        private static Task mediaOpenTask = null;
        private static Task dataOpenTask = null;
        private static Task mapOpenTask = null;
        private static Task musicOpenTask = null;
        private static Task particlesOpenTask = null;

        public static Container MediaHandler => mediaContainer;

        public static async Task<bool> OpenMedia(FileAccess access = FileAccess.Read)
        {
            try
            {
                // A new Container replaces any earlier media handle on every call; a thrown open
                // error is logged and reported as false.
                mediaContainer = new Container();
                return await mediaContainer.OpenContainerAsync(Path.Combine(Globals.WorkingDirectory, Resources.GameData.Media), Resources.GameData.MediaPackHeader, baseKey, Config.Container.Password.MediaKey, access);
            }
            catch (Exception e)
            {
                await Log.WriteAsync(Log.LogLevel.Error, Log.LogType.Container, Resources.ContainerStrings.MediaError, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns a completed task at once while the open runs in the background. Call
        /// WaitForOpenAndLock to observe the result. The name is lower-cased and trimmed, so it
        /// only matches lower-case constants. An unknown name starts nothing, and a null name
        /// throws. A media archive already open through OpenMedia is kept, not opened again.
        /// </summary>
        public static Task TryOpenContainer(string container)
        {
            switch (container.ToLower().Trim())
            {
                case Resources.ContainerStrings.Media:
                    // Media is the only case that also checks IsOpen, so a handle left open by
                    // OpenMedia is reused. The other cases rely on the task field alone.
                    if (mediaOpenTask is null && mediaContainer?.IsOpen != true)
                        mediaOpenTask = Task.Run(async () =>
                        {
                            // The static field is assigned inside the background task, so
                            // GetContainer may see null or a half-opened handle until the task
                            // completes. Every background open uses ReadWrite access.
                            mediaContainer = new Container();
                            await mediaContainer.OpenContainerAsync(Path.Combine(Globals.WorkingDirectory, Resources.GameData.Media), Resources.GameData.MediaPackHeader, baseKey, Config.Container.Password.MediaKey, FileAccess.ReadWrite);
                        });
                    break;
                case Resources.ContainerStrings.Data:
                    if (dataOpenTask is null)
                        dataOpenTask = Task.Run(async () =>
                        {
                            dataContainer = new Container();
                            await dataContainer.OpenContainerAsync(Path.Combine(Globals.WorkingDirectory, Resources.GameData.Data), Resources.GameData.DataPack, baseKey, Config.Container.Password.DataKey, FileAccess.ReadWrite);
                        });
                    break;
                case Resources.ContainerStrings.MapData:
                    if (mapOpenTask is null)
                        mapOpenTask = Task.Run(async () =>
                        {
                            mapContainer = new Container();
                            await mapContainer.OpenContainerAsync(Path.Combine(Globals.WorkingDirectory, Resources.GameData.MapData), Resources.GameData.MapPack, baseKey, Config.Container.Password.MapKey, FileAccess.ReadWrite);
                        });
                    break;
                case Resources.ContainerStrings.Music:
                    if (musicOpenTask is null)
                        musicOpenTask = Task.Run(async () =>
                        {
                            musicContainer = new Container();
                            await musicContainer.OpenContainerAsync(Path.Combine(Globals.WorkingDirectory, Resources.GameData.Music), Resources.GameData.MusicPack, baseKey, Config.Container.Password.MusicKey, FileAccess.ReadWrite);
                        });
                    break;
                case Resources.ContainerStrings.Particles:
                    if (particlesOpenTask is null)
                        particlesOpenTask = Task.Run(async () =>
                        {
                            particlesContainer = new Container();
                            await particlesContainer.OpenContainerAsync(Path.Combine(Globals.WorkingDirectory, Resources.GameData.Particles), Resources.GameData.ParticlesPack, baseKey, Config.Container.Password.ParticlesKey, FileAccess.ReadWrite);
                        });
                    break;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Awaits the pending opens in a fixed order and returns false at the first archive that is
        /// assigned but not open; later tasks are then not awaited. Names never requested have null
        /// tasks and are skipped, so with nothing requested the result is true. An exception thrown
        /// inside a background open is not caught here and surfaces from this await.
        /// </summary>
        public static async Task<bool> WaitForOpenAndLock()
        {
            if (mediaOpenTask != null)
            {
                await mediaOpenTask;
                if (mediaContainer != null && !mediaContainer.IsOpen)
                    return false;
            }
            if (dataOpenTask != null)
            {
                await dataOpenTask;
                if (dataContainer != null && !dataContainer.IsOpen)
                    return false;
            }
            if (mapOpenTask != null)
            {
                await mapOpenTask;
                if (mapContainer != null && !mapContainer.IsOpen)
                    return false;
            }
            if (musicOpenTask != null)
            {
                await musicOpenTask;
                if (musicContainer != null && !musicContainer.IsOpen)
                    return false;
            }
            if (particlesOpenTask != null)
            {
                await particlesOpenTask;
                if (particlesContainer != null && !particlesContainer.IsOpen)
                    return false;
            }
            return true;
        }

        public static async Task CloseContainers()
        {
            // One try covers all five closes, so if one CloseContainer throws, the archives after
            // it in this order are not closed and only the message is logged.
            try
            {
                if (!(mediaContainer is null))
                    mediaContainer.CloseContainer();
                if (!(dataContainer is null))
                    dataContainer.CloseContainer();
                if (!(mapContainer is null))
                    mapContainer.CloseContainer();
                if (!(musicContainer is null))
                    musicContainer.CloseContainer();
                if (!(particlesContainer is null))
                    particlesContainer.CloseContainer();
            }
            catch (Exception e)
            {
                await Log.WriteAsync(Log.LogLevel.Error, Log.LogType.Container, Resources.ContainerStrings.CloseError, e.Message);
            }
        }

        /// <summary>
        /// Builds a 1024-byte version record: a 4-byte length from BitConverter, the encoded
        /// version, then zero padding. For 123 the ASCII bytes "123" are zero-padded to 8 bytes
        /// before encoding, and the padding fills whatever the length and encoded data leave of the
        /// 1024.
        /// </summary>
        public static async Task PatchVersionFile(uint version)
        {
            try
            {
                // Requires an open media archive; the thrown message is caught below and only
                // logged, so the caller sees no failure.
                if (mediaContainer is null || !mediaContainer.IsOpen)
                    throw new Exception(Resources.ContainerStrings.MediaNotOpenError);
                List<byte> buffer = new List<byte>(1024);
                byte[] source = Encoding.ASCII.GetBytes(version.ToString());
                Array.Resize(ref source, 8);
                Blowfish blowfish = new Blowfish();
                blowfish.Initialize(Encoding.ASCII.GetBytes(Resources.ContainerStrings.VersionKey), 0, 8);
                source = blowfish.Encode(source, 0, source.Length);
                buffer.AddRange(BitConverter.GetBytes(source.Length));
                buffer.AddRange(source);
                // If the length prefix and encoded bytes exceeded 1024, the array size would be
                // negative and the throw would be logged instead of writing the file.
                buffer.AddRange(new byte[1024 - buffer.Count]);
                await mediaContainer.UpdateFileAsync(Resources.GameData.Version, buffer.ToArray(), false);
            }
            catch (Exception e)
            {
                await Log.WriteAsync(Log.LogLevel.Error, Log.LogType.Container, Resources.ContainerStrings.VersionWriteError, e.Message);
            }
        }

        /// <summary>
        /// Reverses PatchVersionFile: skips the 4-byte length prefix and decodes the next 8 bytes.
        /// Returns 0 when the file is missing, the media handle is null, or parsing fails, so 0
        /// also stands for "unknown".
        /// </summary>
        public static async Task<uint> GetClientVersion()
        {
            try
            {
                byte[] bytes = mediaContainer.ReadFile(Resources.GameData.Version);
                if (bytes != null)
                {
                    byte[] key = Encoding.ASCII.GetBytes(Resources.ContainerStrings.VersionKey);
                    Blowfish blowfish = new Blowfish();
                    blowfish.Initialize(key);
                    byte[] source = new byte[8];
                    System.Buffer.BlockCopy(bytes, 4, source, 0, 8);
                    byte[] data = blowfish.Decode(source);
                    string str = Encoding.ASCII.GetString(data);
                    // Zero padding marks the end of the digits; "123" followed by five NULs
                    // becomes "123". With no NUL, IndexOf gives -1 and Remove throws, which is
                    // logged and yields 0.
                    int count = str.IndexOf(char.MinValue);
                    str = str.Remove(count, str.Length - count);
                    return uint.Parse(str);
                }
            }
            catch (Exception e)
            {
                await Log.WriteAsync(Log.LogLevel.Error, Log.LogType.Container, Resources.ContainerStrings.VersionReadError, e.Message);
            }
            return 0;
        }

        /// <summary>
        /// The locale is the first byte of the locale file; an empty file throws on indexing and,
        /// like a missing file, yields 0.
        /// </summary>
        public static async Task<byte> GetMediaLocale()
        {
            try
            {
                byte[] bytes = mediaContainer.ReadFile(Resources.GameData.Locale);
                if (bytes != null)
                    return bytes[0];
            }
            catch (Exception e)
            {
                await Log.WriteAsync(Log.LogLevel.Error, Log.LogType.Container, Resources.ContainerStrings.LocaleReadError, e.Message);
            }

            return 0;
        }

        /// <summary>
        /// Returns the first capture group of LanguageRegex matched against the gate file as ASCII
        /// text, or null when the file is missing, empty or has no match.
        /// </summary>
        public static async Task<string> GetMediaLanguage()
        {
            try
            {
                byte[] bytes = mediaContainer.ReadFile(Resources.GameData.GateFile);
                if (bytes != null)
                {
                    string str = Encoding.ASCII.GetString(bytes);
                    if (!string.IsNullOrEmpty(str))
                    {
                        Match match = Regex.Match(str, Resources.GateformFields.LanguageRegex);
                        if (match.Success)
                            return match.Groups[1].Value;
                    }
                }
            }
            catch (Exception e)
            {
                await Log.WriteAsync(Log.LogLevel.Error, Log.LogType.Container, Resources.ContainerStrings.LanguageReadError, e.Message);
            }

            return null;
        }

        /// <summary>
        /// A plain lookup with no waiting on the background open tasks. It returns null for an
        /// unknown name or an archive not yet assigned, and a null name throws before any task is
        /// created.
        /// </summary>
        public static Task<Container> GetContainer(string name)
        {
            Container con = null;
            switch (name.ToLower().Trim())
            {
                case Resources.ContainerStrings.Media:
                    con = mediaContainer;
                    break;
                case Resources.ContainerStrings.Data:
                    con = dataContainer;
                    break;
                case Resources.ContainerStrings.MapData:
                    con = mapContainer;
                    break;
                case Resources.ContainerStrings.Music:
                    con = musicContainer;
                    break;
                case Resources.ContainerStrings.Particles:
                    con = particlesContainer;
                    break;
            }
            return Task.FromResult(con);
        }
    }
}
