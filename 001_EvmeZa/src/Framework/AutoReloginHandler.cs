using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Dallevo.Core.Logging;
using EvmeZa.Framework.PacketCreator.Client;
using EvmeZa.Framework.PacketCreator.Server;

namespace EvmeZa.Framework;

public sealed class AutoReloginHandler(Session session)
{
    private readonly Session _session = session;

    private System.Timers.Timer? _reconnectDelayTimer;
    private long _gatewayTimestamp;
    private long _disconnectTimestamp;
    private long _loginTimestamp;
    private long _reloginTimestamp;

    private bool _isGatewayDisconnectExpected;
    private bool _isGameLaunchExpected;
    private bool _isAutoReloginInProgress;
    private bool _hasRequestedMacroStart;

    public bool IsAutoReloginInProgress => _isAutoReloginInProgress;

    public bool HasRequestedMacroStart => _hasRequestedMacroStart;

    public long GatewayTimestamp => _gatewayTimestamp;

    public long DisconnectTimestamp => _disconnectTimestamp;

    public long LoginTimestamp => _loginTimestamp;

    public void Initialize()
    {
        try
        {
            ResetState();
            StartReconnectDelayTimer();
            GameState.SetState(Enums.ConnectionState.Disconnected);
        }
        catch (Exception ex)
        {
            Logger.Error("Error starting auto relogin", ex);
        }
    }

    public void Shutdown()
    {
        try
        {
            // The timer is stopped first so that no new tick can relaunch the client while the
            // state is being cleared.
            StopReconnectDelayTimer();
            GameState.SetState(Enums.ConnectionState.Disconnected);
            ResetState();
        }
        catch (Exception ex)
        {
            Logger.Error("Error stopping auto relogin", ex);
        }
    }

    public void ResetState()
    {
        _gatewayTimestamp = 0;
        _disconnectTimestamp = 0;
        _loginTimestamp = 0;
        _reloginTimestamp = 0;
        _isGatewayDisconnectExpected = false;
        _isGameLaunchExpected = false;
        _isAutoReloginInProgress = false;
        _hasRequestedMacroStart = false;
    }

    private void StartReconnectDelayTimer()
    {
        // Calling this twice keeps the first timer and never adds a second handler.
        if (_reconnectDelayTimer is not null)
        {
            return;
        }

        // System.Timers.Timer raises Elapsed on a thread-pool thread every 1000 ms, so UI work
        // goes through UI.InvokeMainWindow.
        _reconnectDelayTimer = new System.Timers.Timer(1000);
        _reconnectDelayTimer.Elapsed += ReconnectDelayTimer_Elapsed;
        _reconnectDelayTimer.Start();
    }

    private void StopReconnectDelayTimer()
    {
        if (_reconnectDelayTimer is null)
        {
            return;
        }

        _reconnectDelayTimer.Stop();
        _reconnectDelayTimer.Elapsed -= ReconnectDelayTimer_Elapsed;
        _reconnectDelayTimer.Dispose();
        _reconnectDelayTimer = null;
    }

    private void ReconnectDelayTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            var connectionState = GameState.ViewModel.ConnectionState;

            // While a relogin is pending, every state except Online takes this branch. The gateway
            // timeout branch is therefore reached only when no relogin is pending.
            if (connectionState is not Enums.ConnectionState.Online &&
                IsAutoReloginPending())
            {
                HandleIngameReloginDelay();
            }
            else if (connectionState is Enums.ConnectionState.GatewayOnline &&
                     IsGatewayLoginTimedOut())
            {
                HandleGatewayLoginTimeout();
            }
            else if (connectionState is Enums.ConnectionState.Online)
            {
                if (ShouldStartScripting())
                {
                    StartScripting();
                }
                else if (ShouldScheduleMacroStart())
                {
                    StartMacro();
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Error in ReconnectDelayTimer_Elapsed", ex);
        }
    }

    public void NotifyGatewayConnected()
    {
        _isGameLaunchExpected = false;

        GameState.SetState(Enums.ConnectionState.GatewayOnline);
        GameState.SetReconnectionState(0);
        _gatewayTimestamp = Environment.TickCount64;
    }

    public void NotifyAgentConnected()
    {
        GameState.SetState(Enums.ConnectionState.AgentOnline);
    }

    public void NotifyCharacterSpawned()
    {
        _loginTimestamp = Environment.TickCount64;
        GameState.SetState(Enums.ConnectionState.Online);
    }

    public async Task NotifyDisconnectionAsync()
    {
        try
        {
            // This disconnect was caused by our own relaunch, so no timestamps or stats are
            // touched.
            if (_isGameLaunchExpected)
            {
                return;
            }

            _loginTimestamp = 0;
            _disconnectTimestamp = Environment.TickCount64;
            _gatewayTimestamp = 0;
            _hasRequestedMacroStart = false;
            _isAutoReloginInProgress = false;

            _session.MacroStats.AutoHuntEnabled = false;
            _session.MacroStats.AutoSkillEnabled = false;
            _session.Character.CurrentHP = 0;
            _session.Character.CurrentMP = 0;

            GameState.SetState(Enums.ConnectionState.Disconnected);

            if (IsAutoReloginPending())
            {
                GameState.SetReconnectionState(-1);
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Error in AutoReloginHandler.NotifyDisconnectionAsync", ex);
        }
    }

    public void MarkGatewayDisconnectAsExpected() => _isGatewayDisconnectExpected = true;

    public void MarkClientTerminationAsExpected() => _isGameLaunchExpected = true;

    public bool IsGatewayDisconnectExpected()
    {
        // This read clears the flag, so each MarkGatewayDisconnectAsExpected covers exactly one
        // later disconnect.
        var value = _isGatewayDisconnectExpected;
        if (value)
        {
            _isGatewayDisconnectExpected = false;
        }

        return value;
    }

    private bool IsAutoReloginPending()
    {
        if (!GameConfig.AutoRelog)
        {
            return false;
        }

        if (string.IsNullOrEmpty(_session.LoginData.Username))
        {
            return false;
        }

        // Tick counts of 0 mean "unset". This stays above 0 after reconnecting, because only
        // ResetState clears it.
        return _disconnectTimestamp > 0;
    }

    private void HandleIngameReloginDelay()
    {
        var now = Environment.TickCount64;

        // After a relaunch, the client gets 25 s to reconnect before another launch is tried.
        // Meanwhile the countdown just shows 0.
        if (_reloginTimestamp != 0 && now - _reloginTimestamp < 25000)
        {
            UpdateReloginDelay(0);
            return;
        }

        var elapsedMilliseconds = now - _disconnectTimestamp;
        // A disconnect at T seen on a tick at T+1200 leaves 1800 ms, which displays 2. A relaunch
        // happens on the first tick at or after T+3000.
        var reconnectDelay = 3000 - elapsedMilliseconds;

        if (elapsedMilliseconds >= 3000)
        {
            _reloginTimestamp = now;
            StartClient();
            reconnectDelay = 0;
        }

        UpdateReloginDelay(Math.Max(0, reconnectDelay));
    }

    private void StartClient()
    {
        _reloginTimestamp = Environment.TickCount64;
        _isAutoReloginInProgress = true;
        _hasRequestedMacroStart = false;

        if (Globals.IsClientRunning)
        {
            // Killing a running client raises its own disconnect. This flag makes
            // NotifyDisconnectionAsync ignore it until NotifyGatewayConnected clears the flag.
            _isGameLaunchExpected = true;
        }

        UI.InvokeMainWindow(static window => window.StartClient(), DispatcherPriority.Background);
    }

    private void UpdateReloginDelay(long value)
    {
        // For one second after a relaunch, non-zero countdown values are dropped so the display
        // stays at the 0 that the relaunch wrote.
        if (Environment.TickCount64 - _reloginTimestamp <= 1000 && value != 0)
        {
            return;
        }

        // Rounds up to whole seconds: 2400 ms left shows 3, exactly 3000 shows 3, and 1 ms shows 1.
        // Zero or less clears the display.
        GameState.SetReconnectionState(value <= 0 ? 0 : (int)(value + 999) / 1000);
    }

    private bool IsGatewayLoginTimedOut()
    {
        return GameConfig.AutoRelog &&
               _gatewayTimestamp > 0 &&
               Environment.TickCount64 - _gatewayTimestamp > 60000;
    }

    private void HandleGatewayLoginTimeout()
    {
        // This is cleared before the disconnect runs so the next tick cannot report the same
        // timeout again.
        _gatewayTimestamp = 0;
        _ = NotifyDisconnectionAsync();
    }

    private bool ShouldStartScripting()
    {
        // The first tick more than 6 s after spawning fires this, only once per relogin. Both
        // flags are flipped before the task runs.
        return GameConfig.AutoScript &&
               _isAutoReloginInProgress &&
               !_hasRequestedMacroStart &&
               _loginTimestamp > 0 &&
               Environment.TickCount64 - _loginTimestamp > 6000;
    }

    private void StartScripting()
    {
        _hasRequestedMacroStart = true;
        _isAutoReloginInProgress = false;
        _ = Task.Run(StartScriptingAsync);
    }

    private async Task StartScriptingAsync()
    {
        try
        {
            await ClientCommands.StartScripting(_session);
        }
        catch (Exception ex)
        {
            Logger.Error("Error starting scripting after auto relogin", ex);
        }
    }

    private bool ShouldScheduleMacroStart()
    {
        // Scripting takes precedence, so the macro path runs only when AutoScript is off.
        if (GameConfig.AutoScript)
        {
            return false;
        }

        if (!GameConfig.AutoHuntOn && !GameConfig.AutoSkillOn)
        {
            return false;
        }

        return _isAutoReloginInProgress &&
               !_hasRequestedMacroStart &&
               _loginTimestamp > 0 &&
               Environment.TickCount64 - _loginTimestamp > 6000;
    }

    private void StartMacro()
    {
        _hasRequestedMacroStart = true;
        _isAutoReloginInProgress = false;
        _ = Task.Run(EnsureMacroTriggersAsync);
    }

    private async Task EnsureMacroTriggersAsync()
    {
        try
        {
            if (GameConfig.AutoSkillOn)
            {
                await Macro.UpdateState(_session, 1, 1);
            }

            if (GameConfig.AutoHuntOn)
            {
                await Macro.UpdateState(_session, 2, 1);
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Error ensuring auto macro triggers", ex);
        }
    }
}
