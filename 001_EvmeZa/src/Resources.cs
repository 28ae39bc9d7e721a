namespace EvmeZa;

/// <summary>The game folder's archive and file names, and the texts ContainerManager logs.</summary>
public static class Resources
{
    public static class GameData
    {
        /// <summary>The media archive; it also holds the launcher's data and the level table.</summary>
        public const string Media = "skin.vep";
        public const string MediaPackHeader = "MEDIA";
        public const string Data = "data.vep";
        public const string DataPack = "DATA";
        public const string MapData = "map.vep";
        public const string MapPack = "MAP";
        public const string Music = "music.vep";
        public const string MusicPack = "MUSIC";
        public const string Particles = "particles.vep";
        public const string ParticlesPack = "PARTICLES";

        /// <summary>Files inside the media archive.</summary>
        public const string Version = "version.dat";
        public const string Locale = "locale.dat";
        public const string GateFile = "gateway.ini";
    }

    public static class ContainerStrings
    {
        /// <summary>Lower-case archive names as update files and LevelData address them.</summary>
        public const string Media = "database";
        public const string Data = "data";
        public const string MapData = "map";
        public const string Music = "music";
        public const string Particles = "particles";

        /// <summary>Blowfish key of the version file: 8 ASCII characters.</summary>
        public const string VersionKey = "EVMZ#VER";

        public const string MediaNotOpenError = "The media archive is not open.";
        public const string MediaError = "ContainerManager.OpenMedia";
        public const string CloseError = "ContainerManager.CloseContainers";
        public const string VersionWriteError = "ContainerManager.PatchVersionFile";
        public const string VersionReadError = "ContainerManager.GetClientVersion";
        public const string LocaleReadError = "ContainerManager.GetMediaLocale";
        public const string LanguageReadError = "ContainerManager.GetMediaLanguage";
    }

    public static class GateformFields
    {
        /// <summary>The gateway file's "Language = Name" line; group 1 is the name.</summary>
        public const string LanguageRegex = @"(?im)^\s*language\s*=\s*(\w+)";
    }
}
