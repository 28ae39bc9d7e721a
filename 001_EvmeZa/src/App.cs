/*
 * Starts the launcher: it sets up file logging, shows a splash window, and then runs two checks in
 * order before it reveals the main window. InitializeAsyncMedia checks that the required files
 * exist in the working directory, opens the media container, and stores the client version and
 * language in Globals. InitializeAsync then reads a server address and port from files inside that
 * container and opens a session. If either check fails, the application shuts down. On success the
 * main window is built invisible, its images and links are loaded from the media, and it is shown
 * in place of the splash.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using EvmeZa.Launcher;
using Dallevo.Core.Logging;
using Dallevo.Core.Networking;

namespace EvmeZa
{
    public partial class App : Application
    {
        private async void OnStartup(object sender, StartupEventArgs e)
        {
            // Makes legacy code-page encodings available through Encoding.GetEncoding, which on
            // .NET otherwise offers only a small built-in set.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            string logPath = Path.Combine(AppContext.BaseDirectory, "LoaderLogs.txt");

            Logger.Configure(logger =>
            {
                logger.AddSink(new FileLogSink(logPath, 5000000L, 3));

                logger.MinimumLevel = LogLevel.Debug;
            });
            var splash = new SplashWindow();

            splash.Show();

            // The media check must run first because InitializeAsync reads from the container it
            // opens. It shows its own error dialogs, so a failure here only needs Shutdown.
            if (!await InitializeAsyncMedia(splash))
            {
                Shutdown();
                return;
            }

            if (!await InitializeAsync(splash))
            {
                // When InitializeAsync failed through an exception, its ErrorRetrieving dialog has
                // already appeared and this one follows it.
                ShowError(splash, OtherStrings.LauncherCorrupted, OtherStrings.Error, MessageBoxImage.Error);
                Shutdown();
                return;
            }

            // The window starts at zero opacity so that the image loaders below can fill it before
            // the user sees it.
            var mainWindow = new MainWindow()
            {
                Opacity = 0
            };

            Current.MainWindow = mainWindow;

            await ImageLoader.LoadMainBackgroundFromMedia(mainWindow);
            await ImageLoader.LoadButtonBackgroundsFromMedia();
            await ImageLoader.LoadSliderImagesFromMedia(mainWindow);
            await ImageLoader.LoadProgressBarImagesFromMedia(mainWindow);

            await LinksLoader.LoadLinksFromMedia();

            await Task.Delay(500);

            mainWindow.Opacity = 1;
            mainWindow.Show();

            splash.Close();
        }

        /// <summary>
        /// With no visible splash, the message box has no owner. Otherwise the splash owns the box,
        /// and its Topmost flag is lowered so the box is not hidden behind it. The finally block
        /// restores the flag even if Show throws.
        /// </summary>
        private static void ShowError(SplashWindow splash, string message, string title = "Error", MessageBoxImage icon = MessageBoxImage.Error)
        {
            if (splash == null || !splash.IsVisible)
            {
                MessageBox.Show(message, title, MessageBoxButton.OK, icon);
                return;
            }

            var wasTopmost = splash.Topmost;
            splash.Topmost = false;
            try
            {
                MessageBox.Show(splash, message, title, MessageBoxButton.OK, icon);
            }
            finally
            {
                splash.Topmost = wasTopmost;
            }
        }

        /// <summary>
        /// Parses payload.dll from the media container, not from disk. The format is a locale byte
        /// and a division count, then for each division a length-prefixed ASCII name, one skipped
        /// byte, and a count of length-prefixed addresses. Returns true only when both files parse
        /// and Session.ConnectAsync succeeds.
        /// </summary>
        private async Task<bool> InitializeAsync(SplashWindow splash)
        {
            try
            {
                byte[] fileData = await ContainerManager.MediaHandler.ReadFileAsync("payload.dll");

                if (fileData == null)
                    return false;

                using MemoryStream stream = new MemoryStream(fileData);
                using BinaryReader reader = new BinaryReader(stream, Encoding.ASCII);

                Globals.GameLocale = reader.ReadByte();

                byte divisionCount = reader.ReadByte();

                // Only the first division is used: the break after the inner loop always exits
                // here. With a count of zero, ServerIP is left unchanged.
                for (int i = 0; i < divisionCount; i++)
                {
                    bool found = false;

                    int nameLength = reader.ReadInt32();

                    _ = Encoding.ASCII.GetString(reader.ReadBytes(nameLength));

                    reader.ReadByte();

                    byte addressCount = reader.ReadByte();

                    for (int j = 0; j < addressCount; j++)
                    {
                        int addressLength = reader.ReadInt32();

                        string serverIp = Encoding.ASCII.GetString(reader.ReadBytes(addressLength));

                        IPAddress parsedIp;

                        // A string that is not a literal IP is resolved as a hostname, and
                        // unresolvable entries are skipped. The first usable address wins, and if
                        // none is usable the method returns false.
                        if (!IPAddress.TryParse(serverIp, out parsedIp))
                        {
                            string? resolvedIp = NetworkHelper.ResolveHostname(serverIp);

                            if (resolvedIp == null)
                                continue;

                            parsedIp = IPAddress.Parse(resolvedIp);
                        }

                        Globals.ServerIP = parsedIp.ToString();
                        found = true;
                        break;
                    }

                    if (!found)
                        return false;

                    break;
                }

                fileData = await ContainerManager.MediaHandler.ReadFileAsync("rdef");

                if (fileData == null)
                    return false;

                using MemoryStream portStream = new MemoryStream(fileData);
                using BinaryReader portReader = new BinaryReader(portStream, Encoding.ASCII);

                // The port is every byte but the last, so "12345" plus one byte becomes port 12345
                // and "1577" plus one byte becomes port 1577.
                int portFileLength = (int)portReader.BaseStream.Length;

                // A one-byte file yields an empty array, so Convert.ToInt32 throws. An empty file
                // gives a negative size and throws here. Both exceptions land in the catch below.
                byte[] portBytes = new byte[portFileLength - 1];

                for (int i = 0; i < portBytes.Length; ++i)
                {
                    portBytes[i] = portReader.ReadByte();
                }

                // The bytes are decoded as UTF-8 text and parsed as a decimal number.
                Globals.ServerPort = Convert.ToInt32(Encoding.UTF8.GetString(portBytes));
                return await Session.ConnectAsync(Globals.ServerIP, Globals.ServerPort);
            }
            catch (Exception)
            {
                ShowError(splash, OtherStrings.ErrorRetrieving, OtherStrings.Error, MessageBoxImage.Error);
            }

            return false;
        }

        private async Task<bool> InitializeAsyncMedia(SplashWindow splash)
        {
            try
            {
                // Uses the process current directory, not the AppContext.BaseDirectory used for
                // the log, so files are looked up wherever the launcher was started from.
                Globals.WorkingDirectory = Directory.GetCurrentDirectory() + "\\";

                if (!File.Exists(Path.Combine(Globals.WorkingDirectory, "skin.vep")))
                {
                    ShowError(splash, OtherStrings.ErrorNotFound, OtherStrings.Error, MessageBoxImage.Error);
                    return false;
                }

                string[] files = { "payload.dll", "rdef", "dinput8.dll", "IGG.JFE", "MGP.ovm" };
                string missingFile = null;

                // The first file that is absent ends the check with ErrorCorrupted, and the dialog
                // does not name which file it was.
                for (int i = 0; i < files.Length; i++)
                {
                    missingFile = files[i];

                    if (!File.Exists(Path.Combine(Globals.WorkingDirectory, missingFile)))
                    {
                        ShowError(splash, OtherStrings.ErrorCorrupted, OtherStrings.Error, MessageBoxImage.Error);
                        return false;
                    }
                }

                if(!await ContainerManager.OpenMedia(FileAccess.Read))
                {
                    ShowError(splash, OtherStrings.ErrorIO, OtherStrings.Error, MessageBoxImage.Error);
                    return false;
                }

                // A version of zero counts as failure. Any other value is kept in
                // Globals.ClientVersion.
                if((Globals.ClientVersion = await ContainerManager.GetClientVersion()) == 0)
                {
                    ShowError(splash, OtherStrings.ErrorGetVersion, OtherStrings.Error, MessageBoxImage.Error);
                    return false;
                }

                // A missing language does not fail the check; it is stored as "Invalid".
                Globals.GameLanguage = await ContainerManager.GetMediaLanguage() ?? "Invalid";

                return true;
            }
            catch (Exception ex)
            {
                // Exceptions here are only logged, so the caller shuts down without showing the
                // user a dialog.
                Logger.Error($"Validation failed: {ex}");
            }

            return false;
        }
    }
}
