namespace Dallevo.Core.Container;

/// <summary>
/// The archive's table of contents: one entry per file (and per folder marker), plus the map of
/// freed chunks. Paths are compared normalized and case-insensitively.
/// </summary>
public class Metadata
{
    public List<FileEntry> fileEntries = new();
    public ChunkMap Map { get; set; } = new();

    public class FileEntry
    {
        public int FileId { get; set; }
        public string FilePath { get; set; } = string.Empty;
        public long FileSize { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime ModifiedDate { get; set; }
        /// <summary>-1 for a folder marker, which has no data.</summary>
        public long ChunkOffset { get; set; }
        public bool IsEncrypted { get; set; }
    }

    public FileEntry? FindFileEntry(string filePath)
    {
        var normalized = PathUtil.Normalize(filePath);
        return fileEntries.FirstOrDefault(e => string.Equals(e.FilePath, normalized, StringComparison.OrdinalIgnoreCase));
    }

    public bool IsFileExists(string filePath) => FindFileEntry(filePath) is not null;

    public FileEntry AddFileEntry(string filePath, long fileSize, long chunkOffset, bool isEncrypted)
    {
        var now = DateTime.Now;
        int fileId = fileEntries.Count == 0 ? 1 : fileEntries.Max(e => e.FileId) + 1;
        return AddFileEntry(fileId, filePath, fileSize, now, now, chunkOffset, isEncrypted);
    }

    public FileEntry AddFileEntry(int fileId, string filePath, long fileSize, DateTime createdDate, DateTime modifiedDate, long chunkOffset, bool isEncrypted)
    {
        var entry = new FileEntry
        {
            FileId = fileId,
            FilePath = PathUtil.Normalize(filePath),
            FileSize = fileSize,
            CreatedDate = createdDate,
            ModifiedDate = modifiedDate,
            ChunkOffset = chunkOffset,
            IsEncrypted = isEncrypted
        };
        fileEntries.Add(entry);
        return entry;
    }

    public void DeleteFileEntry(FileEntry entry) => fileEntries.Remove(entry);

    public void DeleteEntries(IEnumerable<FileEntry> entries)
    {
        foreach (var entry in entries.ToList())
            fileEntries.Remove(entry);
    }

    public bool IsDirectoryExists(string folderPath)
    {
        var prefix = PathUtil.PrefixOf(folderPath);
        return prefix.Length > 0 && fileEntries.Any(e => e.FilePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Every entry under the folder, at any depth, its marker included.</summary>
    public List<FileEntry> CollectFolderEntries(string folderPath)
    {
        var prefix = PathUtil.PrefixOf(folderPath);
        return fileEntries.Where(e => prefix.Length > 0 && e.FilePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>Adds the folder's marker unless the folder already exists; false for an empty path.</summary>
    public bool EnsureFolderMarker(string folderPath)
    {
        if (PathUtil.Normalize(folderPath).Length == 0) return false;
        if (!IsDirectoryExists(folderPath))
            AddFileEntry(PathUtil.Join(folderPath, PathUtil.DummyName), 0L, -1L, isEncrypted: false);
        return true;
    }

    /// <summary>
    /// Removes the marker of a folder that holds nothing else, then does the same for each of its
    /// parents.
    /// </summary>
    public void RemoveFolderMarkerIfEmpty(string folderPath)
    {
        for (var folder = PathUtil.Normalize(folderPath); folder.Length > 0; folder = folder[..Math.Max(0, folder.LastIndexOf('\\'))])
        {
            var entries = CollectFolderEntries(folder);
            if (entries.Any(e => !PathUtil.IsDummy(e.FilePath)))
                return;
            var marker = PathUtil.Join(folder, PathUtil.DummyName);
            DeleteEntries(entries.Where(e => e.FilePath.Equals(marker, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
