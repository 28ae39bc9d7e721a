/*
 * Reads a JSON file of up to eight links from the open media container and copies each non-blank
 * one into Config.Links. The raw bytes are first decoded by guessing UTF-16 or UTF-8, and the text
 * is then parsed as an object with named properties. If no named property has a value, the text is
 * parsed again as a map whose keys "0" to "7" give the positions of the links. Any failure is
 * logged and leaves the current links as they were.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dallevo.Core.Logging;

namespace EvmeZa
{
    public static class LinksLoader
    {
        /// <summary>
        /// Never throws, because the catch logs every failure. Any early return also leaves
        /// Config.Links unchanged.
        /// </summary>
        public static async Task LoadLinksFromMedia()
        {
            try
            {
                // The file can only be read while ContainerManager.MediaHandler exists and is
                // open, so this check must come before the read.
                if (ContainerManager.MediaHandler == null || !ContainerManager.MediaHandler.IsOpen)
                {
                    Logger.Error("Container is not in Read/Edit mode. Cannot read links.json.");
                    return;
                }

                byte[]? fileBytes = await ContainerManager.MediaHandler.ReadFileAsync(Config.ContainerPath + "/events/links.json");
                
                if (fileBytes == null)
                {
                    Logger.Error("links.json was not found in container: " + Config.ContainerPath + "/events/links.json");
                    return;
                }

                // Every "<br/>" is removed, wherever it appears, before the text is trimmed.
                // DecodeJsonBytes has already removed trailing NUL characters.
                string json = DecodeJsonBytes(fileBytes).Replace("<br/>", string.Empty).Trim();
                
                if (string.IsNullOrWhiteSpace(json))
                {
                    Logger.Error("links.json was empty after decoding.");
                    return;
                }
                
                // Case-insensitive matching lets a key such as "website" fill the Website
                // property.
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                MediaLinks? data = null;
                
                // The named form is used only when it yields at least one non-blank link.
                // Otherwise the text is parsed again as a string-to-string map of numbered keys. A
                // non-string value makes that parse throw, and the outer catch logs it and ends
                // loading.
                MediaLinks? flatData = JsonSerializer.Deserialize<MediaLinks>(json, options);
                if (flatData != null && HasAnyLink(flatData))
                {
                    data = flatData;
                }
                else
                {
                    Dictionary<string, string>? indexedData = JsonSerializer.Deserialize<Dictionary<string, string>>(json, options);
                    if (indexedData == null)
                    {
                        Logger.Error("Failed to deserialize links.json.");
                        return;
                    }
                    data = ConvertIndexedArrayToFlat(indexedData);
                }

                // At this point data is non-null on both paths. Only non-blank values overwrite,
                // so a link that is missing or blank keeps its earlier value in Config.Links.
                if (!string.IsNullOrWhiteSpace(data.Website)) Config.Links.Website = data.Website;
                if (!string.IsNullOrWhiteSpace(data.Elitepvpers)) Config.Links.Elitepvpers = data.Elitepvpers;
                if (!string.IsNullOrWhiteSpace(data.Trailer)) Config.Links.Trailer = data.Trailer;
                if (!string.IsNullOrWhiteSpace(data.MacroGuide)) Config.Links.MacroGuide = data.MacroGuide;
                if (!string.IsNullOrWhiteSpace(data.Instagram)) Config.Links.Instagram = data.Instagram;
                if (!string.IsNullOrWhiteSpace(data.TikTok)) Config.Links.TikTok = data.TikTok;
                if (!string.IsNullOrWhiteSpace(data.Facebook)) Config.Links.Facebook = data.Facebook;
                if (!string.IsNullOrWhiteSpace(data.Discord)) Config.Links.Discord = data.Discord;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to load links.json.", ex);
            }
        }

        /// <summary>
        /// A byte order mark decides the encoding first. Without one, a count of zero bytes guesses
        /// UTF-16, and UTF-8 is the fallback.
        /// </summary>
        private static string DecodeJsonBytes(byte[] bytes)
        {
            if (bytes.Length >= 2)
            {
                if (bytes[0] == 0xFF && bytes[1] == 0xFE)
                    return Encoding.Unicode.GetString(bytes).TrimEnd('\0');
                if (bytes[0] == 0xFE && bytes[1] == 0xFF)
                    return Encoding.BigEndianUnicode.GetString(bytes).TrimEnd('\0');
            }

            // Only even positions within the first 200 bytes at most are counted. A zero at an
            // even position suggests big-endian ASCII, and a zero right after it suggests
            // little-endian. For example, the bytes 7B 00 22 00 add two to the little-endian
            // count.
            if (bytes.Length >= 4)
            {
                int utf16LeZeroCount = 0;
                int utf16BeZeroCount = 0;
                int sample = Math.Min(bytes.Length, 200);

                for (int i = 0; i < sample; i++)
                {
                    bool evenZero = bytes[i] == 0;
                    bool oddZero = i + 1 < bytes.Length && bytes[i + 1] == 0;

                    if (i % 2 == 0)
                    {
                        if (evenZero) utf16BeZeroCount++;
                        if (oddZero) utf16LeZeroCount++;
                    }
                }

                // The threshold is a quarter of the sample, 50 for 200 bytes. Little-endian is
                // checked first, so it wins when both counts pass.
                if (utf16LeZeroCount > sample / 4)
                    return Encoding.Unicode.GetString(bytes).TrimEnd('\0');
                if (utf16BeZeroCount > sample / 4)
                    return Encoding.BigEndianUnicode.GetString(bytes).TrimEnd('\0');
            }

            return Encoding.UTF8.GetString(bytes).TrimEnd('\0');
        }
        
        /// <summary>
        /// True if at least one of the eight properties is non-blank. This result decides whether
        /// the named parse is kept.
        /// </summary>
        private static bool HasAnyLink(MediaLinks config)
        {
            return !string.IsNullOrWhiteSpace(config.Website) ||
                   !string.IsNullOrWhiteSpace(config.Elitepvpers) ||
                   !string.IsNullOrWhiteSpace(config.Trailer) ||
                   !string.IsNullOrWhiteSpace(config.MacroGuide) ||
                   !string.IsNullOrWhiteSpace(config.Instagram) ||
                   !string.IsNullOrWhiteSpace(config.TikTok) ||
                   !string.IsNullOrWhiteSpace(config.Facebook) ||
                   !string.IsNullOrWhiteSpace(config.Discord);
        }

        private static MediaLinks ConvertIndexedArrayToFlat(Dictionary<string, string> indexedLinks)
        {
            Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);

            foreach (KeyValuePair<string, string> kvp in indexedLinks)
            {
                values[NormalizeIndexedKey(kvp.Key)] = kvp.Value;
            }

            return new MediaLinks
            {
                Website = GetIndexedValue(values, "0"),
                Elitepvpers = GetIndexedValue(values, "1"),
                Trailer = GetIndexedValue(values, "2"),
                MacroGuide = GetIndexedValue(values, "3"),
                Instagram = GetIndexedValue(values, "4"),
                TikTok = GetIndexedValue(values, "5"),
                Facebook = GetIndexedValue(values, "6"),
                Discord = GetIndexedValue(values, "7")
            };
        }

        private static string GetIndexedValue(Dictionary<string, string> values, string key)
        {
            // A missing key gives an empty string, which the caller's blank checks then skip.
            return values.TryGetValue(NormalizeIndexedKey(key), out string? value) ? value : string.Empty;
        }

        private static string NormalizeIndexedKey(string key)
        {
            StringBuilder builder = new(key.Length);
            foreach (char ch in key)
            {
                if (char.IsControl(ch)) continue;
                if (ch == '\uFEFF' || ch == '\u200B' || ch == '\u200C' || ch == '\u200D') continue;
                builder.Append(ch);
            }

            return builder.ToString().Trim();
        }

        /// <summary>
        /// The named JSON form. Any property that is absent stays null and is treated as blank.
        /// </summary>
        private sealed class MediaLinks
        {
            public string? Website { get; set; }
            public string? Elitepvpers { get; set; }
            public string? Trailer { get; set; }
            public string? MacroGuide { get; set; }
            public string? Instagram { get; set; }
            public string? TikTok { get; set; }
            public string? Facebook { get; set; }
            public string? Discord { get; set; }
        }
    }
}
