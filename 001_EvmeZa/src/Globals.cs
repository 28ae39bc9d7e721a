using System.Diagnostics;
using System.Runtime.InteropServices;

namespace EvmeZa
{
    /// <summary>
    /// Shared state as plain static fields with no locking or validation; each property reads or
    /// writes its field directly.
    /// </summary>
    public static class Globals
    {
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(nint hWnd, int nCmdShow);

        /// <summary>
        /// Returns false for a zero handle, which is what MainWindowHandle gives when the client
        /// has no main window, so IsClientVisible is false then too.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(nint hWnd);

        /// <summary>
        /// Starts at 0x16 until assigned, unlike the other fields, which start empty or zero.
        /// </summary>
        private static byte contentId = 0x16;
        private static string serverIP = string.Empty;
        private static int serverPort = 0;
        private static string workingDir = string.Empty;
        /// <summary>
        /// Null means no client has been assigned; IsClientRunning treats null and an exited
        /// process alike as not running.
        /// </summary>
        private static Process? clientProcess = null;
        private static uint clientVersion = 0;
        private static byte gameLocale = 0;
        /// <summary>
        /// Set separately from gameLocale; nothing here keeps the two consistent.
        /// </summary>
        private static string gameLanguage = "English";

        /// <summary>
        /// Current game patch version.
        /// </summary>
        public static byte ContentId
        {
            get => contentId;
            set => contentId = value;
        }

        /// <summary>
        /// Current server address.
        /// </summary>
        public static string ServerIP
        {
            get => serverIP;
            set => serverIP = value;
        }

        /// <summary>
        /// Current server port.
        /// </summary>
        public static int ServerPort
        {
            get => serverPort;
            set => serverPort = value;
        }

        /// <summary>
        /// Current working directory the launcher is running from.
        /// </summary>
        public static string WorkingDirectory
        {
            get => workingDir;
            set => workingDir = value;
        }

        /// <summary>
        /// Static process of the running game client.
        /// </summary>
        public static Process? ClientProcess
        {
            get => clientProcess;
            set => clientProcess = value;
        }

        /// <summary>
        /// Checks if the client process is running.
        /// </summary>
        public static bool IsClientRunning => ClientProcess != null && !ClientProcess.HasExited;

        /// <summary>
        /// Checks if the client process window is visible.
        /// </summary>
        public static bool IsClientVisible => IsClientRunning && IsWindowVisible(ClientProcess!.MainWindowHandle);

        /// <summary>
        /// Current clients network version.
        /// </summary>
        public static uint ClientVersion
        {
            get => clientVersion;
            set => clientVersion = value;
        }

        /// <summary>
        /// Current game locale.
        /// </summary>
        public static byte GameLocale
        {
            get => gameLocale;
            set => gameLocale = value;
        }

        /// <summary>
        /// Game language
        /// </summary>
        public static string GameLanguage
        {
            get => gameLanguage;
            set => gameLanguage = value;
        }
    }
}
