/*
 * Row shape for an ACCOUNT user: a numeric JID and its StrUserID.
 */
namespace Dallevo.Core.Data.Schema.ACCOUNT.Tables;

public sealed class TBUser
{
    public int JID { get; set; }
    public string StrUserID { get; set; } = string.Empty;
}
