/*
 * Row shape for a SHARD character's job record: CharID with JobType, Level, Exp, Contribution and
 * Reward.
 */
namespace Dallevo.Core.Data.Schema.SHARD.Tables;

public sealed class CharTriJob
{
    public int CharID { get; set; }
    public byte JobType { get; set; }
    public byte Level { get; set; }
    public int Exp { get; set; }
    public int Contribution { get; set; }
    public int Reward { get; set; }
}
