#region Using Directives

using EvmeZa.Framework.Snapshots;
using Dallevo.Core.Logging;
using Timer = System.Timers.Timer;

#endregion

namespace EvmeZa.Framework.SessionData;

/// <summary>
///     Centralized tracker for macro statistics including XP gained, deaths, and mobs killed.
/// </summary>
public sealed class MacroStats
{
    #region Fields

    /// <summary>
    ///     Gets the session associated with this stats instance.
    /// </summary>
    private readonly Session Session;

    /// <summary>
    ///     Gets or sets a value indicating whether auto skill is enabled.
    /// </summary>
    public bool AutoSkillEnabled { get; set; }

    /// <summary>
    ///     Gets or sets a value indicating whether auto hunt is enabled.
    /// </summary>
    public bool AutoHuntEnabled { get; set; }

    /// <summary>
    ///     Gets or sets the total XP gained since session start.
    /// </summary>
    public ulong XPGained { get; set; }

    /// <summary>
    ///     Gets or sets the XP gained as a percentage of max XP.
    /// </summary>
    public double XPGainedPercent { get; set; }

    /// <summary>
    ///     Gets or sets the XP gained per hour rate.
    /// </summary>
    public double XPGainedPerHour { get; set; }

    /// <summary>
    ///     Gets or sets the total SXP gained since session start.
    /// </summary>
    public ulong SXPGained { get; set; }

    /// <summary>
    ///     Gets or sets the total skill points gained since session start.
    /// </summary>
    public ulong SPGained { get; set; }

    /// <summary>
    ///     Gets or sets the skill points gained per hour rate.
    /// </summary>
    public ulong SPGainedPerHour { get; set; }

    /// <summary>
    ///     Gets or sets the total death count since session start.
    /// </summary>
    public uint DeathCount { get; set; }

    /// <summary>
    ///     Gets or sets the total mobs killed since session start.
    /// </summary>
    public uint MobsKilled { get; set; }

    /// <summary>
    ///     Gets or sets the total item drops since session start.
    /// </summary>
    public uint ItemDrops { get; set; }

    /// <summary>
    ///     Gets or sets the tick count when auto hunt was started.
    /// </summary>
    public long AutoHuntStartTick { get; set; }

    /// <summary>
    ///     Gets or sets the tick count when stats were last updated.
    /// </summary>
    public long LastUpdateTick { get; set; }

    /// <summary>
    ///     Gets or sets the total hunt tick count accumulated.
    /// </summary>
    public long TotalHuntTick { get; set; }

    #endregion

    #region Gold Tracking

    /// <summary>
    ///     Gets or sets the total gold gained since session start.
    /// </summary>
    public long GoldGained { get; set; }

    #endregion

    #region Timer Fields

    /// <summary>
    ///     Timer used to periodically update macro stats while macro is running.
    /// </summary>
    private Timer? UpdateTimer;

    /// <summary>
    ///     Serializes timer updates with Shutdown, so an update in flight cannot write old totals
    ///     over its reset.
    /// </summary>
    private readonly object StatsLock = new();

    #endregion

    /// <summary>
    ///     Constructs a MacroStats instance bound to a session.
    /// </summary>
    /// <param name="session">The session this stats instance will belong to.</param>
    public MacroStats(Session session)
    {
        Session = session;
    }

    #region Initialization Methods

    /// <summary>
    ///     Initializes the macro stats timer and sets up tracking.
    /// </summary>
    public void Initialize()
    {
        try
        {
            ResetStats();
            InitializeTimer();
        }
        catch (Exception Ex)
        {
            // Failures are logged and not rethrown, so callers cannot tell whether tracking
            // started.
            Logger.Error("[MacroStats] Error Initialize: ", Ex);
        }
    }

    /// <summary>
    ///     Shuts down the macro stats timer and clears all tracking data.
    /// </summary>
    public void Shutdown()
    {
        try
        {
            // Stopping the timer first keeps new ticks from publishing fresh totals over the
            // reset; the lock waits for an update already in flight.
            lock (StatsLock)
            {
                DisposeTimer();
                ResetStats();
            }
        }
        catch (Exception Ex)
        {
            Logger.Error("[MacroStats] Error Shutdown: ", Ex);
        }
    }

    #endregion

    #region Reset Methods

    /// <summary>
    ///     Resets the gained stats and refreshes the snapshot.
    /// </summary>
    public void ResetStats()
    {
        XPGained = 0;
        XPGainedPercent = 0;
        XPGainedPerHour = 0;
        SXPGained = 0;
        SPGained = 0;
        SPGainedPerHour = 0;
        DeathCount = 0;
        MobsKilled = 0;
        ItemDrops = 0;
        GoldGained = 0;
        // LastUpdateTick and AutoHuntStartTick are left untouched here, so the next delta is still
        // measured from the last update.
        TotalHuntTick = 0;
        // The snapshot is rebuilt after zeroing so readers of GameState see the cleared totals
        // immediately.
        GameState.SetMacroDataSnapshot(MacroDataSnapshot.CreateFromSession(Session));
    }

    #endregion

    #region Timer Methods

    /// <summary>
    ///     Initializes the timer for periodic macro stat updates.
    /// </summary>
    private void InitializeTimer()
    {
        // A second Initialize call still zeroes the stats but keeps the running timer instead of
        // stacking another one.
        if (UpdateTimer != null)
        {
            return;
        }

        UpdateTimer = new Timer(500);
        UpdateTimer.Start();
        UpdateTimer.Elapsed += OnUpdateTimerElapsed;
    }

    /// <summary>
    ///     Disposes the update timer and unsubscribes from events.
    /// </summary>
    private void DisposeTimer()
    {
        if (UpdateTimer != null)
        {
            UpdateTimer.Stop();
            UpdateTimer.Elapsed -= OnUpdateTimerElapsed;
            UpdateTimer.Dispose();
            // Clearing the field lets a later Initialize create a fresh timer.
            UpdateTimer = null;
        }
    }

    /// <summary>
    ///     Handles timer elapsed events for periodic stat updates.
    /// </summary>
    private void OnUpdateTimerElapsed(object? Sender, System.Timers.ElapsedEventArgs E)
    {
        try
        {
            // Elapsed runs on a thread-pool thread. Ticks while offline are dropped rather than
            // queued.
            if (GameState.ViewModel.ConnectionState != Enums.ConnectionState.Online)
            {
                return;
            }

            if (!ShouldUpdateStats())
            {
                return;
            }

            UpdateStats();
        }
        catch (Exception Ex)
        {
            // System.Timers.Timer swallows exceptions from Elapsed handlers, so this log is the
            // only trace of a failed update.
            Logger.Error("[MacroStats] Error OnUpdateTimerElapsed: ", Ex);
        }
    }

    #endregion

    #region Update Methods

    /// <summary>
    ///     Determines whether stats should be updated based on current state.
    /// </summary>
    /// <returns>True if stats should be updated, false otherwise.</returns>
    private bool ShouldUpdateStats()
    {
        if (AutoHuntEnabled || AutoSkillEnabled)
        {
            // A zero AutoHuntStartTick counts as "not started", so enabled flags alone never
            // trigger updates.
            if (AutoHuntStartTick > 0)
            {
                // The timer fires every 500 ms, but this check lets an update through only after
                // more than 1000 ms have passed since the last one. So a refresh comes no more
                // often than about once per second.
                return (Environment.TickCount64 - LastUpdateTick) > 1000;
            }
        }

        return false;
    }

    /// <summary>
    ///     Updates all macro stats and sets the snapshot in GameState.
    /// </summary>
    private void UpdateStats()
    {
        lock (StatsLock)
        {
            // A tick that was already running when Shutdown stopped the timer publishes nothing.
            if (UpdateTimer == null)
            {
                return;
            }

            // Add the elapsed span before LastUpdateTick is overwritten, or the delta is lost. For
            // example, last 10000 and now 11600 adds 1600 ms to TotalHuntTick.
            TotalHuntTick += Environment.TickCount64 - LastUpdateTick;
            LastUpdateTick = Environment.TickCount64;

            GameState.SetMacroDataSnapshot(MacroDataSnapshot.CreateFromSession(Session));
        }
    }

    #endregion
}
