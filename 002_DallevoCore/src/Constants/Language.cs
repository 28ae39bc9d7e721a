namespace Dallevo.Core.Constants;

/// <summary>Texts of the update server's version replies.</summary>
public static class Language
{
    public const string Error001 = "Unknown update result: ";
    public const string Error002 = "Unknown version check result: ";
    public const string Error003 = "The update server could not prepare the update.";
    public const string Error065 = "This game version can no longer be updated. Please download the game again.";
    public const string Error066 = "Update error";
    public const string Start08 = "The update server is busy. Please try again in a few minutes.";
    public const string Start09 = "Update";
}
