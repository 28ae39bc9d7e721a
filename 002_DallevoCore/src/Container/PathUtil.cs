namespace Dallevo.Core.Container;

/// <summary>
/// Archive paths use '\' between parts, with no leading or trailing separator. A folder that has
/// no files is kept by a dummy marker entry named <see cref="DummyName"/> inside it.
/// </summary>
public static class PathUtil
{
    public const string DummyName = ".dummy";

    public static string Normalize(string path)
        => (path ?? string.Empty).Replace('/', '\\').Trim().Trim('\\');

    public static bool IsDummy(string path)
    {
        var normalized = Normalize(path);
        return string.Equals(normalized[(normalized.LastIndexOf('\\') + 1)..], DummyName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The prefix every entry inside the folder starts with.</summary>
    public static string PrefixOf(string folderPath)
    {
        var normalized = Normalize(folderPath);
        return normalized.Length == 0 ? string.Empty : normalized + "\\";
    }

    public static string Join(string folderPath, string relativePath)
        => Normalize(PrefixOf(folderPath) + Normalize(relativePath));
}
