namespace EvmeZa;

/// <summary>Texts looked up by key; an unknown key is returned as it is.</summary>
public static class LanguageManager
{
    private static readonly Dictionary<string, string> Texts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["suppressed_exception"] = "A packet could not be read.",
        ["PinCodeRequestError"] = "The PIN code request could not be answered.",
        ["PinCodeWrong"] = "The saved PIN code is wrong. Please enter it in the game.",
        ["PinCodeErrorTitle"] = "PIN code",
        ["PinCodeErrorError"] = "The PIN code reply could not be read."
    };

    public static string GetLang(string key) => Texts.TryGetValue(key, out var text) ? text : key;
}
