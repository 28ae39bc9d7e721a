using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Media;
using System.Windows;
using EvmeZa.Framework.Snapshots;
using Dallevo.Core.Logging;

namespace EvmeZa
{
    /// <summary>
    /// Helper methods for loading sound files (WAV) from the media cache.
    /// </summary>
    public static class SoundLoader
    {
        /// <summary>
        /// Play a sound file from the media cache.
        /// </summary>
        /// <param name="soundFileName">The sound asset filename (e.g., "LOCPICK")</param>
        /// <returns>True if the sound was loaded and played successfully</returns>
        public static async Task<bool> PlaySoundFromMediaAsync(string soundFileName)
        {
            // Every failure here ends in false rather than an exception, so
            // PlaySoundWithFallbackAsync can go on to the bundled sound.
            try
            {
                // A handler that exists but is not open counts as unavailable, the same as a null
                // one.
                if (ContainerManager.MediaHandler == null || !ContainerManager.MediaHandler.IsOpen)
                {
                    Logger.Debug($"[SOUND] Media handler not available, cannot play sound: {soundFileName}");
                    return false;
                }

                var fileData = await ContainerManager.MediaHandler.ReadFileAsync(soundFileName);
                // A null or zero-length result counts as missing, so an empty entry in the archive
                // also triggers the fallback.
                if (fileData == null || fileData.Length == 0)
                {
                    Logger.Debug($"[SOUND] Sound not found in media cache: {soundFileName}");
                    return false;
                }

                using (var stream = new MemoryStream(fileData))
                {
                    var soundPlayer = new SoundPlayer(stream);
                    // Play returns once playback has started, so true means the sound started, not
                    // that it finished.
                    soundPlayer.Play();
                    Logger.Debug($"[SOUND] Played sound from media: {soundFileName}");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Debug($"[SOUND] Failed to play sound from media {soundFileName}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Load a sound file stream from the media cache.
        /// </summary>
        /// <param name="soundFileName">The sound asset filename</param>
        /// <returns>Stream of the sound file, or null if not found</returns>
        public static async Task<Stream?> LoadSoundStreamFromMediaAsync(string soundFileName)
        {
            try
            {
                if (ContainerManager.MediaHandler == null || !ContainerManager.MediaHandler.IsOpen)
                {
                    Logger.Debug($"[SOUND] Media handler not available for sound: {soundFileName}");
                    return null;
                }

                // Read the file bytes from the media container
                var fileData = await ContainerManager.MediaHandler.ReadFileAsync(soundFileName);
                if (fileData == null || fileData.Length == 0)
                {
                    Logger.Debug($"[SOUND] Sound file not found or empty: {soundFileName}");
                    return null;
                }

                // Return a MemoryStream containing the sound data
                return new MemoryStream(fileData);
            }
            catch (Exception ex)
            {
                Logger.Debug($"[SOUND] Failed to load sound file {soundFileName}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Create a SoundPlayer instance from a media file.
        /// </summary>
        /// <param name="soundFileName">The sound asset filename</param>
        /// <returns>SoundPlayer instance, or null if sound couldn't be loaded</returns>
        public static async Task<SoundPlayer?> CreateSoundPlayerFromMediaAsync(string soundFileName)
        {
            // The loader already catches its own errors, so this catch covers the SoundPlayer
            // constructor.
            try
            {
                var stream = await LoadSoundStreamFromMediaAsync(soundFileName);
                if (stream != null)
                {
                    // Keep the stream open for the SoundPlayer
                    return new SoundPlayer(stream);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug($"[SOUND] Failed to create SoundPlayer for {soundFileName}: {ex.Message}");
            }
            
            // Null covers both a missing sound and a failed player construction.
            return null;
        }

        /// <summary>
        /// Play a sound with fallback to embedded resource if media file is not found.
        /// </summary>
        /// <param name="mediaFileName">The sound asset filename in media cache</param>
        /// <param name="resourceUri">Fallback embedded resource URI (e.g., "Music/BlueSounds/LOCPICK.wav")</param>
        /// <returns>True if sound was played successfully</returns>
        public static async Task<bool> PlaySoundWithFallbackAsync(string mediaFileName, string resourceUri)
        {
            // First try to play from media cache
            if (await PlaySoundFromMediaAsync(mediaFileName))
            {
                // A sound found in the archive always wins, and the bundled resource is not read
                // at all.
                return true;
            }

            // Fallback to embedded resource
            try
            {
                // A malformed URI or an unreadable resource throws, is caught below and ends in
                // false.
                var resourceStream = Application.GetResourceStream(new Uri(resourceUri, UriKind.RelativeOrAbsolute));
                if (resourceStream?.Stream != null)
                {
                    var soundPlayer = new SoundPlayer(resourceStream.Stream);
                    soundPlayer.Play();
                    Logger.Debug($"[SOUND] Played sound from embedded resource: {resourceUri}");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Debug($"[SOUND] Failed to play embedded sound {resourceUri}: {ex.Message}");
            }

            return false;
        }
    }
}
