namespace EvmeZa.Framework;

/// <summary>A message queued for Session's single packet-processing loop.</summary>
public interface IPacketMessage
{
}
