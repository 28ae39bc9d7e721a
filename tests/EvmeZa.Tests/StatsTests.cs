/*
 * Feeds hand-built server packets to the packet parsers against one session and checks the
 * character and the macro statistics they update. The macro counters change only while a macro
 * state packet has turned a macro on; the character's own values change either way. Each parser
 * also publishes snapshots on the static GameState.ViewModel, which the asserts read back. Dispose
 * turns off the static GameConfig flags that the macro packets switch on.
 */
using Dallevo.Core.Networking.SilkroadSecurityAPI;
using EvmeZa.Framework;
using EvmeZa.Framework.Data;
using EvmeZa.Framework.Enums;
using EvmeZa.Framework.PacketParser.Server;
using Xunit;
using static EvmeZa.Tests.TestSupport;

namespace EvmeZa.Tests;

/// <summary>The server packets that feed the character and the macro statistics.</summary>
public sealed class StatsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test starts with a new session.
    /// </summary>
    private readonly Session _session = new();

    public void Dispose()
    {
        // The macro packets set these static flags; they are turned off so later tests start with
        // them off.
        GameConfig.AutoRelog = GameConfig.AutoHuntOn = GameConfig.AutoSkillOn = false;
    }

    /// <summary>
    /// The gains are cast to ulong, so negative values keep their bit pattern.
    /// </summary>
    private static Packet Exp(long exp, long skillExp) => Received(0x3056, p => { p.WriteUInt32(1); p.WriteUInt64((ulong)exp); p.WriteUInt64((ulong)skillExp); p.WriteUInt8(0); });
    private static Packet MacroState(byte type, byte state) => Received(0xAA9E, p => { p.WriteUInt8(type); p.WriteUInt8(state); });
    private static Packet Drop(bool moved, byte type) => Received(0xB034, p => { p.WriteBool(moved); p.WriteUInt8(type); });
    private static Packet Status(uint id, byte type, byte level) => Received(0x30BF, p => { p.WriteUInt32(id); p.WriteUInt8(type); p.WriteUInt8(level); });
    private static Packet Gold(long gold) => Received(0x304E, p => { p.WriteUInt8(1); p.WriteUInt64((ulong)gold); });

    [Fact]
    public async Task Exp_kills_and_skill_points_count_only_while_a_macro_runs()
    {
        // With 10000 needed for level 1, a gain of 250 is 250 / 10000 × 100 = 2.5 percent.
        LevelData.Levels[1] = new LevelData { LevelId = 1, Exp_C = 10000 };
        _session.Character.CurLevel = 1;

        // With no macro running, the experience is added but no kill or skill point is counted.
        await Character.ExpGained(_session, Exp(500, 500));
        Assert.Equal((500L, 0u, 0ul), (_session.Character.Exp, _session.MacroStats.MobsKilled, _session.MacroStats.SPGained));

        await Macro.State(_session, MacroState(2, 1));
        Assert.True(_session.MacroStats.AutoHuntEnabled && GameConfig.AutoHuntOn && _session.MacroStats.AutoHuntStartTick > 0);

        // The first gain while hunting counts one kill, one skill point and 2.5 percent.
        await Character.ExpGained(_session, Exp(250, 400));
        Assert.Equal((1u, 1ul, 2.5), (_session.MacroStats.MobsKilled, _session.MacroStats.SPGained, _session.MacroStats.XPGainedPercent));
        // The totals fit 400 skill exp per point: 400 gave 1 point with nothing over, then 950
        // gives 2 more with 150 over in SXPGained.
        await Character.ExpGained(_session, Exp(250, 950));
        Assert.Equal((2u, 3ul, 5.0, 150ul), (_session.MacroStats.MobsKilled, _session.MacroStats.SPGained, _session.MacroStats.XPGainedPercent, _session.MacroStats.SXPGained));
        Assert.Equal(2u, GameState.ViewModel.MacroDataSnapshot!.MobsKilled);
        // A loss leaves XPGained at 0 while the percentage stays at 5.0.
        await Character.ExpGained(_session, Exp(-100, 0));
        Assert.Equal((0ul, 5.0), (_session.MacroStats.XPGained, _session.MacroStats.XPGainedPercent));

        await Macro.State(_session, MacroState(2, 0));
        await Character.ExpGained(_session, Exp(250, 0));
        // The experience keeps adding after the macro stops (500 + 250 + 250 − 100 + 250 = 1150),
        // while MobsKilled ends at 3.
        Assert.Equal((1150L, 3u), (_session.Character.Exp, _session.MacroStats.MobsKilled));
    }

    [Fact]
    public async Task Drops_deaths_and_gold_count_by_their_rules()
    {
        // Spawn stores unique id 77, which the status packets below match against, and sets the
        // state to Online.
        await Character.Spawn(_session, Received(0x3020, p => p.WriteUInt32(77)));
        Assert.Equal(ConnectionState.Online, GameState.ViewModel.ConnectionState);

        // No macro runs: only type-17 moves count; deaths and gold gains do not.
        await Item.Move(_session, Drop(true, 6));
        await Item.Move(_session, Drop(true, 17));
        await Character.StateUpdate(_session, Status(77, 0, 2));
        await Character.StatsUpdate(_session, Gold(1000));
        Assert.Equal((1u, 0u, 0L, 1000L), (_session.MacroStats.ItemDrops, _session.MacroStats.DeathCount, _session.MacroStats.GoldGained, _session.Character.Gold));

        await Macro.State(_session, MacroState(1, 1));
        // Together these three moves raise ItemDrops by one, from 1 to 2.
        await Item.Move(_session, Drop(true, 6));
        await Item.Move(_session, Drop(true, 3));
        await Item.Move(_session, Drop(false, 6));
        // Of the three status packets, with the character's id, another id and a different type,
        // the death count rises by one.
        await Character.StateUpdate(_session, Status(77, 0, 2));
        await Character.StateUpdate(_session, Status(99, 0, 2));
        await Character.StateUpdate(_session, Status(77, 1, 2));
        // Gold goes from 1000 to 1500, adding 500; the later drop to 1200 does not reduce
        // GoldGained.
        await Character.StatsUpdate(_session, Gold(1500));
        await Character.StatsUpdate(_session, Gold(1200));
        // The type-2 stats update writes a uint32 that sets the skill points to 33.
        await Character.StatsUpdate(_session, Received(0x304E, p => { p.WriteUInt8(2); p.WriteUInt32(33); }));

        Assert.Equal((2u, 1u, 500L, 1200L, 33u),
            (_session.MacroStats.ItemDrops, _session.MacroStats.DeathCount, _session.MacroStats.GoldGained, _session.Character.Gold, _session.Character.SkillPoints));
        Assert.Equal((2u, 1u, 500L), (GameState.ViewModel.MacroDataSnapshot!.ItemDrops, GameState.ViewModel.MacroDataSnapshot.DeathCount, GameState.ViewModel.MacroDataSnapshot.GoldGained));
    }

    [Fact]
    public async Task Character_data_and_vitals_update_the_character()
    {
        _session.Character.Name = "Knight";
        // The payload is built once as bytes and then split across two data packets between
        // DataStart and DataEnd, so the parser must join the pieces.
        var data = Received(0, p =>
        {
            p.WriteUInt32(0); p.WriteUInt32(1907); p.WriteUInt8(0);
            p.WriteUInt8(5); p.WriteUInt8(6);
            p.WriteUInt64(1234);
            p.WriteUInt16(0); p.WriteUInt16(0);
            p.WriteUInt64(99999);
            p.WriteUInt32(321);
            p.WriteUInt16(0); p.WriteUInt8(0); p.WriteUInt32(0);
            p.WriteUInt32(400); p.WriteUInt32(200);
        }).GetBytes();
        await Character.DataStart(_session, Received(0x34A5, _ => { }));
        await Character.Data(_session, Received(0x3013, p => p.WriteBytes(data[..20])));
        await Character.Data(_session, Received(0x3013, p => p.WriteBytes(data[20..])));
        await Character.DataEnd(_session, Received(0x34A6, _ => { }));
        // The snapshot takes the name set above plus the values written in the payload.
        Assert.Equal(new Framework.Snapshots.GameDataSnapshot("Knight", 1907, 5, 6, 321, 1234, 99999), GameState.ViewModel.GameDataSnapshot);
        Assert.Equal((400u, 200u), (_session.Character.CurrentHP, _session.Character.CurrentMP));

        await Vitals.Main(_session, Received(0x303D, p => { p.WriteUInt32(0xA191); p.WriteUInt32(500); }));
        await Vitals.Main(_session, Received(0x303D, p => { p.WriteUInt32(0xA1A2); p.WriteUInt32(300); }));
        _session.Character.UniqueId = 77;
        // A type-2 update for the character's own id 77 carries 150, the second value in the HP
        // snapshot.
        await Vitals.Update(_session, Received(0x3057, p => { p.WriteUInt32(77); p.WriteUInt16(0); p.WriteUInt8(0x2); p.WriteUInt32(150); }));
        // The update for id 12 does not change the snapshot, as the final assert shows.
        await Vitals.Update(_session, Received(0x3057, p => { p.WriteUInt32(12); p.WriteUInt16(0); p.WriteUInt8(0x3); p.WriteUInt32(1); p.WriteUInt32(1); }));
        Assert.Equal(new Framework.Snapshots.HPDataSnapshot(400, 150, 500, 300), GameState.ViewModel.HPDataSnapshot);
    }
}
