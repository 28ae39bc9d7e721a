// Stand-in: the program's own ResourceStrings hides its strings (archive passwords, links, log
// texts) from a reader. Nothing is decoded here and no text is put in their place: GetString
// returns the id itself as text, so every caller gets a stable, distinct value.
using System.Globalization;

namespace EvmeZa;

public static class ResourceStrings
{
    public static string GetString(int id) => id.ToString(CultureInfo.InvariantCulture);
}
