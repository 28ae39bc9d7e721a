/*
 * Holds the launcher's static settings: the archive folder name, passwords for the container's
 * data, map, particle, media and music parts, and public web links. All values except
 * ContainerPath come from ResourceStrings.GetString by numeric id instead of literals.
 */
namespace EvmeZa;

public static class Config
{
    /// <summary>The launcher's folder inside the media archive.</summary>
    public const string ContainerPath = "launcher";

    public static class Container
    {
        public static class Password
        {
            /// <summary>
            /// These fields are static but not readonly, so any code can replace a password after
            /// startup.
            /// </summary>
            public static string DataKey = ResourceStrings.GetString(5768);
            public static string MapKey = ResourceStrings.GetString(5398);
            public static string ParticlesKey = ResourceStrings.GetString(5446);
            public static string MediaKey = ResourceStrings.GetString(5463);
            public static string MusicKey = ResourceStrings.GetString(5546);
        }
    }

    public static class Links
    {
        /// <summary>
        /// Links are looked up the same way, one id per field.
        /// </summary>
        public static string Website = ResourceStrings.GetString(5922);
        public static string Elitepvpers = ResourceStrings.GetString(5513);
        public static string Trailer = ResourceStrings.GetString(5123);
        public static string MacroGuide = ResourceStrings.GetString(5729);
        public static string Instagram = ResourceStrings.GetString(5228);
        public static string TikTok = ResourceStrings.GetString(5277);
        public static string Facebook = ResourceStrings.GetString(5810);
        public static string Discord = ResourceStrings.GetString(5415);
    }
}
