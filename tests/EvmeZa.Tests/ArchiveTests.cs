/*
 * Builds a media archive in a temporary folder before each test and opens it through
 * ContainerManager's static handlers. The constructor writes a zero-filled version file, a gateway
 * settings file and a three-level table with the key ContainerManager reads from its private
 * field, then closes the archive so the tests can reopen it. One test patches and reads back the
 * client version and reads the language from the gateway file. One loads the level table and runs
 * experience packets through the character parser across level changes. One feeds both forms of
 * the links file to LinksLoader. Dispose closes ContainerManager's containers before deleting the
 * folder.
 */
using System.Reflection;
using System.Text;
using Dallevo.Core.Container;
using EvmeZa.Framework;
using EvmeZa.Framework.Data;
using Xunit;
using ServerCharacter = EvmeZa.Framework.PacketParser.Server.Character;

namespace EvmeZa.Tests;

/// <summary>The game folder's media archive, made by the test and opened through ContainerManager.</summary>
public sealed class ArchiveTests : IAsyncDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own temporary folder and
    /// archive.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("evmeza-tests").FullName;

    public ArchiveTests()
    {
        // Points the static working directory at this folder, where the archive below is written.
        Globals.WorkingDirectory = _folder + Path.DirectorySeparatorChar;
        // Reads ContainerManager's private static key so this archive is written with the same key
        // it uses to open the media file.
        var baseKey = (byte[])typeof(ContainerManager).GetField("baseKey", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var media = new Container();
        media.InitializeContainer(Path.Combine(_folder, Resources.GameData.Media), Resources.GameData.MediaPackHeader, baseKey, Config.Container.Password.MediaKey);
        // A 1024-byte zero-filled version file; the patch test checks that this length is kept.
        media.AddFile(Resources.GameData.Version, new byte[1024]);
        // The gateway file's Language entry is what GetMediaLanguage returns.
        media.AddFile(Resources.GameData.GateFile, Encoding.ASCII.GetBytes("[Gateway]\r\nServer = 127.0.0.1\r\nLanguage = English\r\n"));
        // A UTF-16 tab-separated table with a byte-order mark; Exp_C is 1000, 2000 and 4000 for
        // levels 1 to 3.
        media.AddFile("levelsclient.csv", Encoding.Unicode.GetBytes("\uFEFFLevel\tExp_C\tExp_M\tCost_M\tCost_ST\tGUST\tTrader\tRobber\tHunter\r\n" +
            "1\t1000\t10\t0\t0\t1\t0\t0\t0\r\n2\t2000\t20\t0\t0\t2\t0\t0\t0\r\n3\t4000\t30\t0\t0\t3\t0\t0\t0\r\n"));
        // The archive is closed so ContainerManager can open the same file.
        media.CloseContainer();
    }

    public async ValueTask DisposeAsync()
    {
        // The containers are static, so they are closed before the folder is deleted and before
        // the next test opens its own archive.
        await ContainerManager.CloseContainers();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task ContainerManager_patches_and_reads_the_version_and_reads_the_language()
    {
        // As an update does: media opened ReadWrite, then a packed file's folder names the media
        // archive; the update writes through the one handle already open.
        Assert.True(await ContainerManager.OpenMedia(FileAccess.ReadWrite));
        var media = ContainerManager.MediaHandler;
        // Asking for the media container by its string name returns the handle OpenMedia already
        // holds rather than opening a second one.
        await ContainerManager.TryOpenContainer(Resources.ContainerStrings.Media);
        Assert.True(await ContainerManager.WaitForOpenAndLock());
        Assert.Same(media, await ContainerManager.GetContainer(Resources.ContainerStrings.Media));

        await ContainerManager.PatchVersionFile(188);

        Assert.Equal(188u, await ContainerManager.GetClientVersion());
        Assert.Equal("English", await ContainerManager.GetMediaLanguage());
        var stored = ContainerManager.MediaHandler.ReadFile(Resources.GameData.Version);
        // The patched version file keeps its 1024 bytes, and the digits 188 do not appear in it as
        // ASCII text.
        Assert.Equal(1024, stored.Length);
        Assert.DoesNotContain("188", Encoding.ASCII.GetString(stored));
    }

    [Fact]
    public async Task LevelData_loads_the_level_table_and_the_exp_parser_carries_levels_up_and_down()
    {
        Assert.True(await ContainerManager.OpenMedia());
        await LevelData.Initialize();
        // Level 2's Exp_C of 2000 comes from the second data row of the table.
        Assert.Equal(2000, LevelData.GetLevelData(2)!.Exp_C);

        var session = new Session();
        session.Character.CurLevel = session.Character.MaxLevel = 1;
        // Level 1 needs 1000 experience, so the character starts 100 short.
        session.Character.Exp = 900;

        // 900 + 100 reaches level 1's 1000, so the character moves to level 2 with 0 left over,
        // and MaxLevel follows.
        await ServerCharacter.ExpGained(session, Exp(100));
        Assert.Equal((2, 0L, (byte)2), (session.Character.CurLevel, session.Character.Exp, session.Character.MaxLevel));

        // 0 + 3000 passes level 2's 2000, so the character reaches level 3 with 1000 left over.
        await ServerCharacter.ExpGained(session, Exp(3000));
        Assert.Equal((3, 1000L, (byte)3), (session.Character.CurLevel, session.Character.Exp, session.Character.MaxLevel));

        // 1000 − 1150 = −150 drops to level 2 with 2000 − 150 = 1850; MaxLevel stays at 3.
        await ServerCharacter.ExpGained(session, Exp(-1150));
        Assert.Equal((2, 1850L, (byte)3), (session.Character.CurLevel, session.Character.Exp, session.Character.MaxLevel));
    }

    /// <summary>
    /// The gain is cast to ulong, so a negative value keeps its bit pattern; the −1150 case shows
    /// the parser reads it as a loss.
    /// </summary>
    private static Dallevo.Core.Networking.SilkroadSecurityAPI.Packet Exp(long gained) => TestSupport.Received(0x3056, p =>
    {
        p.WriteUInt32(1);
        p.WriteUInt64((ulong)gained);
        p.WriteUInt64(0);
        p.WriteUInt8(0);
    });

    [Fact]
    public async Task LinksLoader_takes_the_named_and_the_numbered_links_forms()
    {
        Assert.True(await ContainerManager.OpenMedia(FileAccess.ReadWrite));
        var linksPath = Config.ContainerPath + "/events/links.json";
        // The named form below gives no trailer entry, so the trailer must keep this value.
        string untouchedTrailer = Config.Links.Trailer;

        // Named keys in UTF-8; the trailing <br/> on the website value is removed, as the next
        // assert shows.
        ContainerManager.MediaHandler.AddFile(linksPath, Encoding.UTF8.GetBytes("{\"website\": \"https://site.example/<br/>\", \"Discord\": \"https://chat.example\"}"));
        await LinksLoader.LoadLinksFromMedia();
        Assert.Equal(("https://site.example/", "https://chat.example", untouchedTrailer), (Config.Links.Website, Config.Links.Discord, Config.Links.Trailer));

        // Writing the same path again replaces the content; this UTF-16 file uses numbered keys 0,
        // 3, 6 and 7.
        ContainerManager.MediaHandler.AddFile(linksPath, Encoding.Unicode.GetBytes("{\"0\": \"https://home.example\", \"3\": \"https://guide.example\", \"6\": \"https://face.example\", \"7\": \"https://talk.example\"}"));
        await LinksLoader.LoadLinksFromMedia();
        Assert.Equal(("https://home.example", "https://guide.example", "https://face.example", "https://talk.example"),
            (Config.Links.Website, Config.Links.MacroGuide, Config.Links.Facebook, Config.Links.Discord));
    }
}
