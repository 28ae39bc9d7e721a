using System.ComponentModel;
using System.Runtime.CompilerServices;
using EvmeZa.Framework.Enums;
using EvmeZa.Framework.Snapshots;

namespace EvmeZa.Framework;

/// <summary>
/// The proxy's state as the window shows it. The setters may run on any thread.
/// </summary>
public static class GameState
{
    public static GameStateViewModel ViewModel { get; } = new();

    public static void SetState(ConnectionState state) => ViewModel.ConnectionState = state;

    /// <summary>Seconds left before the client is started again; 0 hides the countdown, -1 means a re-login is pending.</summary>
    public static void SetReconnectionState(int seconds) => ViewModel.ReconnectionState = seconds;

    public static void SetGameDataSnapshot(GameDataSnapshot snapshot) => ViewModel.GameDataSnapshot = snapshot;

    public static void SetMacroDataSnapshot(MacroDataSnapshot snapshot) => ViewModel.MacroDataSnapshot = snapshot;

    public static void SetHPDataSnapshot(HPDataSnapshot snapshot) => ViewModel.HPDataSnapshot = snapshot;
}

/// <summary>
/// Values change at once on the calling thread; PropertyChanged is raised through the
/// SynchronizationContext that was current when the view model was made (the window's thread),
/// or directly where there is none.
/// </summary>
public sealed class GameStateViewModel : INotifyPropertyChanged
{
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private ConnectionState _connectionState;
    private GameDataSnapshot? _gameDataSnapshot;
    private MacroDataSnapshot? _macroDataSnapshot;
    private HPDataSnapshot? _hpDataSnapshot;
    private int _reconnectionState;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ConnectionState ConnectionState { get => _connectionState; set => Set(ref _connectionState, value); }
    public GameDataSnapshot? GameDataSnapshot { get => _gameDataSnapshot; set => Set(ref _gameDataSnapshot, value); }
    public MacroDataSnapshot? MacroDataSnapshot { get => _macroDataSnapshot; set => Set(ref _macroDataSnapshot, value); }
    public HPDataSnapshot? HPDataSnapshot { get => _hpDataSnapshot; set => Set(ref _hpDataSnapshot, value); }
    public int ReconnectionState { get => _reconnectionState; set => Set(ref _reconnectionState, value); }

    private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        var args = new PropertyChangedEventArgs(propertyName);
        if (_context is null || _context == SynchronizationContext.Current)
            PropertyChanged?.Invoke(this, args);
        else
            _context.Post(_ => PropertyChanged?.Invoke(this, args), null);
    }
}
