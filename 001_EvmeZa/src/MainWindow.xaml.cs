/*
 * Runs the launcher's main window. It binds to the shared view model and mirrors the connection
 * state in the tray icon, title and buttons. It also starts and stops the game client process and
 * holds toggles for client visibility, automatic scripting and relogging. On load, the update
 * check picks either the updating view, fed by the progress reporter, or the ready view, which
 * initialises level data and sessions before enabling Play. Closing takes two passes guarded by a
 * flag, so the async shutdown can finish before the window really closes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EvmeZa.Framework;
using EvmeZa.Framework.Enums;
using EvmeZa.Launcher;
using Hardcodet.Wpf.TaskbarNotification;
using Dallevo.Core.Logging;
using Dallevo.Core.Security;
using Session = EvmeZa.Framework.Session;

namespace EvmeZa;

public partial class MainWindow : Window
{
    /// <summary>
    /// Tray icon taken from the window resources; its icon and tooltip follow the connection state.
    /// </summary>
    private TaskbarIcon? notifyIcon;
    /// <summary>
    /// Set once shutdown work is done, so the next Closing event passes through instead of being
    /// cancelled again.
    /// </summary>
    private bool _closeReady;


    public MainWindow()
    {
        InitializeComponent();
        // The tray icon is declared as a XAML resource, so it can only be fetched after
        // InitializeComponent has loaded the resources.
        notifyIcon = (TaskbarIcon)FindResource("MyNotifyIcon");
        GameState.ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        DataContext = GameState.ViewModel;
        UpdateAutoRelogVisual();
        // A Progress<int> created here on the UI thread posts each report back to this thread, so
        // update code may report progress from any thread.
        UpdateManager.ProgressReporter = new Progress<int>(UpdateProgress);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The name of the changed property is ignored and only the current ConnectionState is
        // read. While Online, every property change reapplies the button, title and icon updates.
        switch (GameState.ViewModel.ConnectionState)
        {
            default:
                return;
            case ConnectionState.Disconnected:
                // A lost connection only swaps the tray icon back to the default; the title and
                // buttons keep their last values.
                notifyIcon!.IconSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/icon.ico"));
                return;
            case ConnectionState.GatewayOnline:
            case ConnectionState.AgentOnline:
                return;
            case ConnectionState.Online:
                DisconnectButton.Style = (Style)FindResource("DisconnectButton");
                DisconnectButton.IsEnabled = true;
                // Title and tooltip change only when a snapshot exists; otherwise the previous
                // text stays.
                if (GameState.ViewModel.GameDataSnapshot != null)
                {
                    notifyIcon!.ToolTipText = GameState.ViewModel.GameDataSnapshot.CharacterName + " - Galsalio";
                    Title = GameState.ViewModel.GameDataSnapshot.CharacterName + " - Galsalio";
                }
                notifyIcon!.IconSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/icon_online.ico"));
                UpdateAutoRelogVisual();
                return;
        }
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Nothing happens unless the version check has passed, so Play stays in its XAML
            // default state.
            if (!UpdateManager.VersionVerified)
                return;

            if (UpdateManager.UpdateRequired)
                await LauncherUpdating();
            else
                await LauncherReady();
        }
        catch (Exception ex)
        {
            // Exceptions from either path are logged here instead of escaping the async void
            // handler to the dispatcher.
            Logger.Error("Error on Loaded", ex);
        }
    }

    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void OnPlayButtonClick(object sender, RoutedEventArgs e)
    {
        // While updating, the progress text is visible and Play clicks are ignored; LauncherReady
        // collapses it again.
        if (UpdateProgressText.Visibility == Visibility.Visible)
            return;
        StartClient();
    }

    public void StartClient()
    {
        // A tracked running client is killed, waited on for up to five seconds, then disposed and
        // cleared. A failed kill is swallowed so a new client can still start.
        if (Globals.IsClientRunning && Globals.ClientProcess != null)
        {
            try
            {
                Globals.ClientProcess.Kill();
                Globals.ClientProcess.WaitForExit(5000);
            }
            catch
            {
            }
            finally
            {
                Globals.ClientProcess?.Dispose();
                Globals.ClientProcess = null;
            }
        }

        var token = LauncherToken.GenerateToken();
        Globals.ClientProcess = new Process();
        Globals.ClientProcess.StartInfo.WorkingDirectory = Globals.WorkingDirectory;
        Globals.ClientProcess.StartInfo.UseShellExecute = false;
        Globals.ClientProcess.StartInfo.RedirectStandardError = false;
        // Without EnableRaisingEvents the Exited handler would never run.
        Globals.ClientProcess.EnableRaisingEvents = true;
        Globals.ClientProcess.StartInfo.FileName = Globals.WorkingDirectory + "/galsalio.exe";
        Globals.ClientProcess.StartInfo.RedirectStandardOutput = false;
        // ProcessStartInfo applies EnvironmentVariables only when UseShellExecute is false, as set
        // above.
        Globals.ClientProcess.StartInfo.EnvironmentVariables["galsalioLU|ClientModules"] = "Init";
        Globals.ClientProcess.StartInfo.CreateNoWindow = true;
        Globals.ClientProcess.StartInfo.Arguments = $"-gateway 127.0.0.1 -port {SessionManager.GatewayPort} -token {token}";
        Globals.ClientProcess.Exited += OnClientProcessExited;

        try
        {
            Globals.ClientProcess.Start();
            // Play is disabled only after Start succeeds; on failure the process reference is
            // cleared so the next call starts fresh.
            PlayButton.IsEnabled = false;
            DisconnectButton.Style = (Style)FindResource("DisconnectButton");
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error starting application: " + ex.Message);
            Globals.ClientProcess?.Dispose();
            Globals.ClientProcess = null;
        }
    }

    private void OnClientProcessExited(object? sender, EventArgs e)
    {
        // Exited arrives on a thread-pool thread, so button changes are marshalled to the
        // dispatcher. CloseConnectionsAsync is started without being awaited, and only for the
        // current client: an old client's Exited may arrive after a new client has started.
        Dispatcher.BeginInvoke(new Action(ResetClientButtons));
        if (Globals.ClientProcess == null || sender == Globals.ClientProcess)
            SessionManager.CloseConnectionsAsync();
    }

    private void ResetClientButtons()
    {
        // Runs on the dispatcher. If a client is running again, for example one started before
        // this exit was handled, its buttons are left alone.
        if (Globals.IsClientRunning)
            return;
        PlayButton.IsEnabled = true;
        HideClientButton.Content = "Hide Client";
        HideClientButton.Style = (Style)FindResource("TopRightSliderButton");
        DisconnectButton.Style = (Style)FindResource("TopRightSliderButton");
    }

    private void OnMainWindowStateChanged(object? sender, EventArgs e)
    {
    }

    private async void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        // The first close is held back until the session is shut down, the client killed and the
        // tray icon disposed; then the window closes again.
        if (_closeReady)
            return;
        // Cancel must be set before the first await, because the close decision is read when the
        // handler returns at that await.
        e.Cancel = true;
        await SessionManager.ShutdownAsync();
        if (Globals.IsClientRunning)
        {
            Globals.ClientProcess.Kill();
            Globals.ClientProcess.WaitForExit(5000);
        }
        notifyIcon!.Dispose();
        _closeReady = true;
        // Close raises Closing again, which now sees _closeReady and lets the window close.
        Close();
    }

    private void OnExitButtonClick(object sender, RoutedEventArgs e)
    {
        // Same path as the tray menu's Exit item; both start CloseWindow without waiting for it.
        _ = CloseWindow().ConfigureAwait(false);
    }

    private void OnExitMenuItemClick(object sender, RoutedEventArgs e)
    {
        _ = CloseWindow().ConfigureAwait(false);
    }

    private async Task CloseWindow()
    {
        // Confirmation is asked only when a client is running; answering No leaves the client,
        // session and window untouched.
        if (Globals.IsClientRunning)
        {
            if (MessageBox.Show(this, "Closing the launcher also closes the game. Do you want to continue?", "EvmeZa", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            Globals.ClientProcess.Kill();
        }
        // Application.Shutdown raises Closing, which finds this work done and lets the window close.
        await SessionManager.ShutdownAsync();
        notifyIcon!.Dispose();
        _closeReady = true;
        Application.Current.Shutdown();
    }

    private void OnMinimizeToSystemTrayButtonClick(object sender, RoutedEventArgs e)
    {
        Hide();
    }

    private void OnTopRightSliderClick(object sender, MouseButtonEventArgs e)
    {
        // Swaps the clicked border's image with the middle slot's image. Nothing changes unless
        // both backgrounds are ImageBrushes that have images.
        if (sender is Border border)
        {
            var clickedBrush = border.Background as ImageBrush;
            var middleBrush = SliderMiddleMainImageBorder.Background as ImageBrush;
            if (clickedBrush?.ImageSource != null && middleBrush?.ImageSource != null)
            {
                ImageSource middleSource = middleBrush.ImageSource;
                middleBrush.ImageSource = clickedBrush.ImageSource;
                clickedBrush.ImageSource = middleSource;
            }
        }
    }

    private void OnTrayMouseDoubleClick(object sender, RoutedEventArgs e)
    {
        // Show undoes Hide from the tray button, Normal undoes a minimise, and Activate brings the
        // window to the front.
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private void OnRestoreMainWindowClick(object sender, RoutedEventArgs e) => OnTrayMouseDoubleClick(sender, e);

    private void OnMinimizeMainWindowClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnLogoButtonClick(object sender, RoutedEventArgs e)
    {
        string url = Config.Links.Website;
        // UseShellExecute is needed to open a link through its default handler, because on .NET
        // Core it defaults to false. The social and guide buttons below follow the same pattern.
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    private void OnInstagramButtonClick(object sender, RoutedEventArgs e)
    {
        string url = Config.Links.Instagram;
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    private void OnTikTokClick(object sender, RoutedEventArgs e)
    {
        string url = Config.Links.TikTok;
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    private void OnFacebookButtonClick(object sender, RoutedEventArgs e)
    {
        string url = Config.Links.Facebook;
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    private void OnDiscordButtonClick(object sender, RoutedEventArgs e)
    {
        string url = Config.Links.Discord;
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    public void ShowMessageBox(string message, string caption)
    {
        MessageBox.Show(this, message, caption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
    }

    public async Task UpdateVersionText()
    {
        VersionLabel.Content = $"\u2699 Patch: v{Globals.ClientVersion}";
        VersionLabel.Visibility = Visibility.Visible;
    }

    public async Task LauncherReady()
    {
        // Level data and sessions are initialised before Play is enabled, so StartClient can only
        // be clicked after both have finished.
        await Framework.Data.LevelData.Initialize();
        await SessionManager.InitializeAsync();

        PlayButton.IsEnabled = true;
        PlayButton.Style = (Style)FindResource("PlayButton");
        PlayButton.Content = "Play";
        LoadingProgressBar.Value = 100;
        UpdateProgressText.Visibility = Visibility.Collapsed;
        await UpdateVersionText();
    }

    public async Task LauncherUpdating()
    {
        // Only prepares the UI; the percentage then arrives in UpdateProgress through the reporter
        // set in the constructor.
        PlayButton.IsEnabled = false;
        UpdateProgressText.Text = "Updating";
        PlayButton.Style = (Style)FindResource("PlayButtonLaunching");
        PlayButton.Content = "";
        UpdateProgressText.Visibility = Visibility.Visible;
        LoadingProgressBar.Value = 0;
    }

    public void UpdateProgress(int progress)
    {
        LoadingProgressBar.Value = progress;
        UpdateProgressText.Text = $"{progress}%";

        // For example, 42 shows "42%", while 100 shows "Done" instead of "100%".
        if (progress == 100)
            UpdateProgressText.Text = "Done";
    }

    public void StatusGameStarting(int remainingSeconds)
    {
        // Counts down before an existing connection is reused. For example, 3 shows "in 3s...",
        // while zero or less hides the label.
        if (remainingSeconds > 0)
        {
            GameStatusLabel.Visibility = Visibility.Visible;
            GameStatusLabel.Content = $"Launching existing connection in {remainingSeconds}s...";
        }
        else
        {
            GameStatusLabel.Visibility = Visibility.Collapsed;
        }
    }

    private async void OnHideClientButtonClick(object sender, RoutedEventArgs e)
    {
        if (!Globals.IsClientRunning)
            return;
        // The requested visibility is the opposite of the current one, and AutoHideClient stores
        // its negation. So hiding the client turns auto-hide on, and showing it turns auto-hide
        // off.
        bool visible = !Globals.IsClientVisible;
        GameConfig.AutoHideClient = !visible;
        await UpdateClientVisibility(visible);
    }

    private void OnStartBotButtonClick(object sender, RoutedEventArgs e)
    {
        // Toggles scripting only when a client is running and a session exists; the cyan style
        // marks it as on.
        if (!Globals.IsClientRunning)
            return;
        var session = SessionManager.GetSession();
        if (session == null)
            return;
        GameConfig.AutoScript = !GameConfig.AutoScript;
        if (GameConfig.AutoScript)
        {
            StartBotButton.Style = (Style)FindResource("TopRightSliderButtonSelectedCyan");
            return;
        }
        StartBotButton.Style = (Style)FindResource("TopRightSliderButton");
    }

    private void OnAutoRelogButtonClick(object sender, RoutedEventArgs e)
    {
        GameConfig.AutoRelog = !GameConfig.AutoRelog;
        UpdateAutoRelogVisual();
    }

    private void UpdateAutoRelogVisual()
    {
        Session? s = SessionManager.GetSession();
        // Credentials count as present only when a session exists and its username is not blank.
        bool hasCreds = s != null && !string.IsNullOrWhiteSpace(s.LoginData.Username);
        if (GameConfig.AutoRelog)
        {
            AutoRelogButton.Content = "Auto Relog";
            AutoRelogButton.Style = (Style)FindResource("TopRightSliderButtonSelectedCyan");
        }
        else
        {
            // With Auto Relog off, the label gets a marker when credentials are present; with it
            // on, the plain label is shown in cyan.
            AutoRelogButton.Content = hasCreds ? "Ⓜ Auto Relog" : "Auto Relog";
            AutoRelogButton.Style = (Style)FindResource("TopRightSliderButton");
        }
    }

    private async void OnResetStatsButtonClick(object sender, RoutedEventArgs e)
    {
        Session? session = SessionManager.GetSession();
        // Without a session the click does nothing.
        if (session != null)
            session.MacroStats.ResetStats();
    }

    private void OnDisconnectButtonClick(object sender, RoutedEventArgs e)
    {
        // Only a tracked running client is affected; the five-second wait lets its exit and the
        // Exited handler follow the confirmed kill.
        if (Globals.IsClientRunning && Globals.ClientProcess != null)
        {
            if (MessageBox.Show(this, "\ud83d\udd79 Do you really want to disconnect?", "EvmeZa", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // With Auto Relog on, a kill on purpose must not count as a lost connection.
            if (GameConfig.AutoRelog)
                SessionManager.GetSession().AutoReloginHandler.MarkClientTerminationAsExpected();
            Globals.ClientProcess.Kill();
            Globals.ClientProcess.WaitForExit(5000);
        }
    }

    public async Task UpdateClientVisibility(bool visible)
    {
        if (Globals.IsClientRunning)
        {
            Session? session = SessionManager.GetSession();
            if (session == null)
                return;
            // The session is told the new hide state before the window itself is shown or hidden.
            await Framework.PacketCreator.Client.ClientCommands.ToggleVHide(session, !visible);
            IntPtr mainWindowHandle = Globals.ClientProcess.MainWindowHandle;
            // 5 and 0 are the Win32 ShowWindow commands SW_SHOW and SW_HIDE.
            int nCmdShow = visible ? 5 : 0;
            Globals.ShowWindow(mainWindowHandle, nCmdShow);
            // The label follows Globals.IsClientVisible after these calls rather than the
            // requested value.
            if (Globals.IsClientVisible)
            {
                HideClientButton.Content = "Hide Client";
                HideClientButton.Style = (Style)FindResource("TopRightSliderButtonSelectedCyan");
            }
            else
            {
                HideClientButton.Content = "Show Client";
                HideClientButton.Style = (Style)FindResource("TopRightSliderButton");
            }
        }
    }

    private void OnOptionButtonClick(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks this handler until the options window closes, and the Owner keeps that
        // window above the launcher.
        new OptionsWindow
        {
            Owner = this
        }.ShowDialog();
    }

    private void OnEpvpButtonClick(object sender, RoutedEventArgs e)
    {
        // Unlike the other link buttons, this one passes the configured link straight into the
        // start info.
        Process.Start(new ProcessStartInfo
        {
            FileName = Config.Links.Elitepvpers,
            UseShellExecute = true
        });
    }

    private void OnTrailerButtonClick(object sender, RoutedEventArgs e)
    {
        string url = Config.Links.Trailer;
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    private void OnMacroGuideButtonClick(object sender, RoutedEventArgs e)
    {
        string url = Config.Links.MacroGuide;
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }
}
