namespace EvmeZa.Launcher;

/// <summary>Values the launcher sends to identify itself to the update server.</summary>
public static class PacketData
{
    public static class Handshake
    {
        public enum ProcessType : byte
        {
            Client = 1
        }

        public const string ModuleType = "EvmeZa_Launcher";
    }
}
