namespace EvmeZa;

/// <summary>Texts of the start-up checks' message boxes.</summary>
public static class OtherStrings
{
    public const string Error = "Error";
    public const string LauncherCorrupted = "The launcher could not reach the update server. Please reinstall the game or try again later.";
    public const string ErrorRetrieving = "The server information could not be read from the game files.";
    public const string ErrorNotFound = "The game files were not found. Start the launcher from the game folder.";
    public const string ErrorCorrupted = "Some game files are missing or damaged. Please reinstall the game.";
    public const string ErrorIO = "The game files could not be opened. Close any program that uses them and try again.";
    public const string ErrorGetVersion = "The game version could not be read.";
}
