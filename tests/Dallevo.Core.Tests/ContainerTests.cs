/*
 * Tests the archive container end to end against a real file in a temporary folder. Each test
 * creates an archive with one fixed id, key and password, and most of them reopen it to show that
 * files, folders, renames, deletions, chunk reuse and a relocated metadata block survive closing.
 * Create initializes a new archive at ArchivePath. Reopen closes the given instance before opening
 * the file in a new one, so callers must go on with the instance it returns. Wrong credentials
 * must throw and leave the container closed.
 */
using System.Text;
using Dallevo.Core.Container;
using Xunit;

namespace Dallevo.Core.Tests;

public sealed class ContainerTests : IDisposable
{
    private const string Id = "TEST PACK";
    private const string Password = "secret password";
    private static readonly byte[] Key = Encoding.ASCII.GetBytes("0123456789abcdef0123456789abcdef");
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary folder, and
    /// Dispose deletes that folder with everything in it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("container-tests").FullName;
    private string ArchivePath => Path.Combine(_folder, "test.vep");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private Container.Container Create()
    {
        var container = new Container.Container();
        container.InitializeContainer(ArchivePath, Id, Key, Password);
        return container;
    }

    /// <summary>
    /// The old instance is closed before the file is opened again. The assertion makes a failed
    /// open stop the test at this point rather than at a later read.
    /// </summary>
    private Container.Container Reopen(Container.Container container)
    {
        container.CloseContainer();
        var reopened = new Container.Container();
        Assert.True(reopened.OpenContainer(ArchivePath, Id, Key, Password, FileAccess.ReadWrite));
        return reopened;
    }

    [Fact]
    public async Task Archive_round_trips_files_and_folders_through_a_reopen()
    {
        byte[] plain = Encoding.UTF8.GetBytes("plain text"), secret = Encoding.UTF8.GetBytes("encrypted payload"), larger = new byte[5000];
        Random.Shared.NextBytes(larger);
        var container = Create();
        Assert.True(container.AddFile("Docs/Readme.txt", plain));
        Assert.True(container.AddFile("docs/secret.bin", secret, isEncrypted: true));

        container = Reopen(container);
        // The file was stored as Docs/Readme.txt. Reading it back as DOCS\README.TXT shows that
        // lookups ignore case and treat forward and back slashes alike.
        Assert.Equal(plain, container.ReadFile("DOCS\\README.TXT"));
        Assert.Equal(secret, await container.ReadFileAsync("docs/secret.bin"));
        // The encrypted payload must not appear as plain bytes anywhere in the archive file.
        Assert.False(File.ReadAllBytes(ArchivePath).AsSpan().IndexOf(secret) >= 0);

        // The 10-byte file is replaced with 5000 random bytes, so the new content cannot fit in
        // the space of the old.
        Assert.True(container.UpdateFile("docs/readme.txt", larger));
        Assert.True(container.RenameFile("docs/secret.bin", "docs/renamed.bin"));
        Assert.Null(container.ReadFile("docs/secret.bin"));
        Assert.True(container.CreateNewFolder("docs/empty"));
        // Renaming docs must carry both remaining files and the empty subfolder to papers. The
        // reads after the next reopen check this.
        Assert.True(container.RenameFolder("docs", "papers"));
        Assert.False(container.RenameFolder("missing", "other"));

        container = Reopen(container);
        Assert.Equal(larger, container.ReadFile("papers/readme.txt"));
        Assert.Equal(secret, container.ReadFile("papers/renamed.bin"));
        Assert.True(container.Metadata.IsDirectoryExists("papers/empty"));
        var extracted = Path.Combine(_folder, "out", "readme.txt");
        Assert.True(container.ExtractFile("papers/readme.txt", extracted));
        Assert.Equal(larger, File.ReadAllBytes(extracted));

        Assert.True(container.DeleteFile("papers/readme.txt"));
        // A second delete of the same path returns false instead of throwing.
        Assert.False(container.DeleteFile("papers/readme.txt"));
        Assert.True(container.DeleteFolder("papers"));
        Assert.False(container.Metadata.IsDirectoryExists("papers"));
        Assert.True(container.CreateNewFolder("kept"));

        container = Reopen(container);
        Assert.Null(container.ReadFile("papers/renamed.bin"));
        // Only the folder created after the deletions remains, and it is stored as a single
        // ".dummy" file entry under a backslash path.
        Assert.Equal(["kept\\.dummy"], container.Metadata.fileEntries.Select(e => e.FilePath));
        container.CloseContainer();
    }

    [Fact]
    public async Task Opening_with_a_wrong_key_password_or_id_is_refused()
    {
        Create().CloseContainer();

        var container = new Container.Container();
        // A wrong key throws rather than returning false, and the container must stay closed
        // afterwards.
        Assert.Throws<InvalidOperationException>(() => container.OpenContainer(ArchivePath, Id, Encoding.ASCII.GetBytes("another key"), Password));
        Assert.False(container.IsOpen);
        Assert.Throws<InvalidOperationException>(() => container.OpenContainer(ArchivePath, Id, Key, "wrong"));
        // A wrong id is only required to throw some exception on the async path. The correct open
        // that follows shows the failed attempts left the instance usable.
        await Assert.ThrowsAnyAsync<Exception>(() => container.OpenContainerAsync(ArchivePath, "OTHER PACK", Key, Password));
        Assert.False(container.IsOpen);
        Assert.True(await container.OpenContainerAsync(ArchivePath, Id, Key, Password));
        container.CloseContainer();
    }

    [Fact]
    public void A_deleted_files_chunk_is_reused()
    {
        var container = Create();
        container.AddFile("a.bin", new byte[100]);
        container.AddFile("b.bin", new byte[50]);
        long freedOffset = container.Metadata.FindFileEntry("a.bin")!.ChunkOffset;
        long length = new FileInfo(ArchivePath).Length;

        container.DeleteFile("a.bin");
        container.AddFile("c.bin", Encoding.ASCII.GetBytes("reuses the freed chunk"));

        // The 22-byte c.bin fits in the 100 bytes freed by a.bin, so it must start at a.bin's old
        // offset and leave the archive file's length unchanged.
        Assert.Equal(freedOffset, container.Metadata.FindFileEntry("c.bin")!.ChunkOffset);
        Assert.Equal(length, new FileInfo(ArchivePath).Length);
        container = Reopen(container);
        Assert.Equal("reuses the freed chunk", Encoding.ASCII.GetString(container.ReadFile("c.bin")));
        container.CloseContainer();
    }

    [Fact]
    public void Metadata_that_outgrows_its_reservation_moves_and_still_reopens()
    {
        var container = Create();
        long firstOffset = container.MetadataOffset;
        // The 3000 entries are added with updateMetadata: false, so the metadata block is written
        // once, by the UpdateMetadata call. At that size it no longer fits where it began, and it
        // must move and end up with a reservation above 131072 bytes.
        for (int i = 0; i < 3000; i++)
            container.AddFile($"folder{i % 10}/file-with-a-long-name-{i}.txt", Encoding.ASCII.GetBytes(i.ToString()), updateMetadata: false);
        container.UpdateMetadata();
        Assert.NotEqual(firstOffset, container.MetadataOffset);
        Assert.True(container.MetadataReservedSize > 131072);

        container = Reopen(container);
        Assert.Equal(3000, container.Metadata.fileEntries.Count);
        Assert.Equal("2999", Encoding.ASCII.GetString(container.ReadFile("folder9/file-with-a-long-name-2999.txt")));
        container.CloseContainer();
    }
}
