/*
 * Six result codes with no explicit values, so SUCCESS is 0 and NONE is 5.
 */
namespace Dallevo.Core.Networking.SilkroadSecurityAPI;

public enum PacketResultEnum
{
	SUCCESS,
	IGNORE,
	ERROR,
	DESTROY,
	WARNING,
	NONE,
}
