using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Dallevo.Core.Security;
using Dallevo.Core.Logging;

namespace Dallevo.Core.Container
{
    /// <summary>
    /// Single-file container. Layout written by InitializeContainer and read back in the same order
    /// by OpenContainerCore: [Int16 id length][id][Int16 version length][version][Int32
    /// length][RSA-wrapped key][Int32 length][RSA-wrapped password][bool full encryption][Int64
    /// metadata offset][Int32 metadata size][Int32 reserved size]. At the metadata offset come
    /// [Int32 signature length][signature][encrypted metadata][zero padding]. File payloads go into
    /// free chunks or at the end of the file, and the metadata block itself can move to the end.
    /// Every operation seeks the one shared FileStream before reading or writing, so calls on one
    /// instance must not overlap.
    /// </summary>
    public class Container
    {
        /// <summary>
        /// Initial metadata reservation of 128 KiB; growth doubles from here.
        /// </summary>
        private const int METADATA_PADDING_SIZE = 131072;

        public string FileName { get; set; } = "";
        /// <summary>
        /// OpenContainerCore compares the stored id with this value, and the stored version must
        /// equal Version. Changing either default stops existing files from opening.
        /// </summary>
        public string Id { get; set; } = "DALLEVO TOOLS ENCRYPTED CONTAINER";
        public string ContainerVersion { get; set; } = string.Empty;
        public string Version { get; set; } = "VERSION 2.2";
        public bool IsFullEncrypted { get; set; } = false;
        /// <summary>
        /// After InitializeContainer or a successful open, this holds the container-derived key,
        /// not the caller's key.
        /// </summary>
        public byte[] AesKey { get; set; }
        public Metadata Metadata { get; set; } = new Metadata();
        public long MetadataOffset { get; set; }
        public int MetadataSize { get; set; }
        public int MetadataReservedSize { get; set; }
        /// <summary>
        /// Hint for the next reservation, set by ResizeMetadataSpace.
        /// </summary>
        public int MetadataNewRequiredSize { get; set; }
        private int MetadataSignatureLength { get; set; }
        public bool IsOpen => IsStreamOpen;
        private FileStream _fileStream;
        private bool IsStreamOpen => _fileStream != null;

        /// <summary>Flushes and closes the container stream, swallowing cleanup errors.</summary>
        private void SafeCloseStream()
        {
            try { _fileStream?.Flush(); } catch { /* stream may already be closed/disposed */ }
            try { _fileStream?.Dispose(); } catch { }
            _fileStream = null;
        }
        /// <summary>
        /// Ensures the container stream is open (<see cref="IsOpen"/>). If not, logs an error
        /// naming <paramref name="op"/> and returns <c>false</c>. Used by all read/write entry
        /// points before touching <c>_fileStream</c>.
        /// </summary>
        internal bool EnsureOpen(string op)
        {
            if (!IsStreamOpen) { Logger.Error($"{op}: container is not open."); return false; }
            return true;
        }

        public void InitializeContainer(string containerPath, string containerId, byte[] aesKey, string userPassword, bool fullEncrypted = false)
        {
            SafeCloseStream(); // release any previously opened stream before (re)creating the file
            try
            {
                _fileStream = new FileStream(containerPath, FileMode.Create, FileAccess.ReadWrite);
                using var writer = new BinaryWriter(_fileStream, Encoding.UTF8, leaveOpen: true);
                // Each field below must keep the order in which OpenContainerCore reads them.
                writer.Write((short)Id.Length);             
                writer.Write(Encoding.UTF8.GetBytes(Id));

                writer.Write((short)Version.Length);
                writer.Write(Encoding.UTF8.GetBytes(Version));

                byte[] encryptedRsaKey = RSAHelper.EncryptRsaKey(aesKey);
                writer.Write(encryptedRsaKey.Length);
                writer.Write(encryptedRsaKey);          
                // The file stores the caller's raw key. The container-derived key kept in AesKey
                // is what encrypts and signs the metadata, so it must be set before the metadata
                // step below.
                AesKey = Security.DeriveKey(aesKey, containerId);  

                byte[] encryptedPassword = RSAHelper.EncryptRsaKey(Encoding.UTF8.GetBytes(userPassword));
                writer.Write(encryptedPassword.Length);
                writer.Write(encryptedPassword);

                IsFullEncrypted = fullEncrypted;
                // Read back by ReadFullEncryptionFlagAsync just before the metadata fields.
                writer.Write(fullEncrypted);


                var metadata = SerializeMetadata(Metadata);

                var encryptedMetadata = Security.EncryptMetadata(metadata, AesKey);
                var metadataSignature = Security.SignMetadata(metadata, AesKey);

                // Points past the three fields written next (Int64 offset, Int32 size, Int32
                // reserved), i.e. at the signature length prefix. If the stream is at byte 300
                // here, the stored offset is 316.
                MetadataOffset = _fileStream.Position + 8 + 4 + 4;
                writer.Write(MetadataOffset);                    
                MetadataSize = encryptedMetadata.Length;
                writer.Write(MetadataSize);                      
                MetadataReservedSize = METADATA_PADDING_SIZE;
                writer.Write(MetadataReservedSize);               
                MetadataSignatureLength = metadataSignature.Length;
                writer.Write(metadataSignature.Length);
                writer.Write(metadataSignature);
                writer.Write(encryptedMetadata);                   
                // Zero-fills the reservation so later metadata writes can be done in place while
                // they fit. If the encrypted metadata is longer than 131072 bytes, the array size
                // is negative and the allocation throws; the catch below then deletes the partial
                // file.
                writer.Write(new byte[METADATA_PADDING_SIZE - encryptedMetadata.Length]);
            }
            catch (Exception ex)
            {
                Logger.Critical($"InitializeContainer failed for '{containerPath}'. Cleaning up.", ex);
                SafeCloseStream();
                // Removes the half-written file so no truncated header stays behind; the original
                // exception is rethrown afterwards.
                try { if (File.Exists(containerPath)) File.Delete(containerPath); }
                catch (Exception cleanupEx) { Logger.Warning($"Failed to delete partial container '{containerPath}'.", cleanupEx); }
                throw;
            }
        }

        public bool OpenContainer(string containerPath, string containerId, byte[] aesKey, string userPassword, FileAccess access = FileAccess.Read)
        {
            SafeCloseStream(); // release any previously opened stream so the file handle is not leaked
            try
            {
                // Set before the stream opens, so it keeps the new name even when opening throws.
                FileName = Path.GetFileNameWithoutExtension(containerPath);

                // The default access is Read, so writing operations need FileAccess.ReadWrite.
                // FileShare.Read lets other processes open the file for reading but not for
                // writing.
                _fileStream = new FileStream(containerPath, FileMode.Open, access, FileShare.Read);
                return OpenContainerCore(containerId, aesKey, userPassword, useAsync: false, CancellationToken.None)
                    .GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.Error($"OpenContainer failed for '{containerPath}'.", ex);
                SafeCloseStream();
                throw;
            }
        }

        public async Task<bool> OpenContainerAsync(string containerPath, string containerId, byte[] aesKey, string userPassword, FileAccess access = FileAccess.Read, CancellationToken cancellationToken = default)
        {
            SafeCloseStream(); // release any previously opened stream so the file handle is not leaked
            try
            {
                FileName = Path.GetFileNameWithoutExtension(containerPath);

                _fileStream = new FileStream(containerPath, FileMode.Open, access, FileShare.Read, 4096, useAsync: true);
                return await OpenContainerCore(containerId, aesKey, userPassword, useAsync: true, cancellationToken);
            }
            catch (Exception ex)
            {
                Logger.Error($"OpenContainerAsync failed for '{containerPath}'.", ex);
                SafeCloseStream();
                throw;
            }
        }
        /// <summary>
        /// Closes the container stream. The file is flushed/disposed first, and only then is the
        /// AES key zeroed via <see cref="CryptographicOperations.ZeroMemory"/>.
        /// Safe to call when the stream is already closed.
        /// </summary>
        public void CloseContainer()
        {
            SafeCloseStream(); // flush & dispose BEFORE zeroing the key
            if (AesKey is { Length: > 0 })
            {
                CryptographicOperations.ZeroMemory(AesKey);
                AesKey = Array.Empty<byte>(); // drop key material from the managed array
            }
        }

        public void ResizeMetadataSpace(int fileCount)
        {
            // 128 bytes per file. For example, 2000 files gives 256000, so the next relocation
            // reserves 262144 instead of 131072.
            MetadataNewRequiredSize = fileCount * 128;
        }
        /// <summary>
        /// Adds a file (or a dummy folder-marker entry) to the container.
        /// If <paramref name="updateMetadata"/> is <c>false</c>, the caller is responsible for calling
        /// <see cref="UpdateMetadata"/> once after batching (used by folder import).
        /// </summary>
        public bool AddFile(string filePath, byte[] fileData, bool isEncrypted = false, bool updateMetadata = true)
        {
            if (!EnsureOpen("AddFile")) return false;
            try
            {
                // Paths are stored lower-cased, and the encryption nonce is derived from this
                // exact string. Reads, updates and renames normalize the same way before lookup.
                filePath = PathUtil.Normalize(filePath).ToLower();



                // Dummy (folder marker) entry: no payload, no chunk — pure metadata record.
                if (PathUtil.IsDummy(filePath))
                {
                    // Folder markers get size 0 and offset -1, so they hold no chunk and are
                    // skipped wherever chunks are freed or re-encrypted. Adding a marker that
                    // already exists changes nothing apart from the optional metadata write.
                    if (Metadata.FindFileEntry(filePath) == null)
                        Metadata.AddFileEntry(filePath, 0L, -1L, isEncrypted: false);
                    if (updateMetadata) UpdateMetadata();
                    return true;
                }

                // Existing paths go to UpdateFile, which encrypts on its own. Branching before the
                // encryption below keeps the data from being encrypted twice.
                if (Metadata.IsFileExists(filePath))
                    return UpdateFile(filePath, fileData, isEncrypted);
                // Either flag turns on encryption. The non-short-circuit | gives the same result
                // as || for bools.
                if (IsFullEncrypted| isEncrypted)
                {
                    var nonce = Security.GenerateNonce(filePath);
                    fileData = Security.File_EncryptDecrypt(fileData, nonce);
                }
                var freeChunk = Metadata.Map.FindFreeChunk(fileData.Length);
                long position;
                if (freeChunk != null)
                {
                    position = freeChunk.Offset;
                    // Marked used before the write so the chunk cannot be handed out again.
                    freeChunk.IsFree = false;
                }
                else
                {
                    _fileStream.Seek(0, SeekOrigin.End);
                    position = _fileStream.Position;
                }
                _fileStream.Seek(position, SeekOrigin.Begin);
                _fileStream.Write(fileData, 0, fileData.Length);
                // Records the stored length, which after encryption is the length of the encrypted
                // bytes.
                Metadata.AddFileEntry(filePath, fileData.Length, position, isEncrypted);

                // With updateMetadata false, the payload is already on disk, but its entry lives
                // only in memory until UpdateMetadata runs.
                if (updateMetadata) UpdateMetadata();
                return true;
            }
            catch (Exception ex)
            {
                // Failures here, including an exception rethrown by UpdateMetadata, surface as
                // false.
                Logger.Critical($"AddFile failed for '{filePath}'.", ex);
                return false;
            }
        }
        /// <summary>
        /// Removes the file entry at <paramref name="filePath"/> from the metadata, frees its data
        /// chunk, drops orphaned empty-folder markers, and persists the updated metadata.
        /// </summary>
        public bool DeleteFile(string filePath)
        {
            try
            {
                // This method does not normalize or lower-case the path, unlike AddFile and
                // RenameFile.
                var fileEntry = Metadata.FindFileEntry(filePath);
                if (fileEntry == null) return false;

                // Markers and empty entries own no chunk.
                if (fileEntry.ChunkOffset >= 0 && fileEntry.FileSize > 0)
                    Metadata.Map.AddChunk(fileEntry.ChunkOffset, fileEntry.FileSize, free: true);

                Metadata.DeleteFileEntry(fileEntry);

                // The file's old parent may now be empty; if that directory only existed through
                // its dummy marker, the marker must go too or the folder would resurrect itself.
                var parentDir = PathUtil.Normalize(Path.GetDirectoryName(filePath) ?? "");
                if (!string.IsNullOrEmpty(parentDir))
                    Metadata.RemoveFolderMarkerIfEmpty(parentDir);

                UpdateMetadata();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"DeleteFile failed for '{filePath}'.", ex);
                return false;
            }
        }
        /// <summary>
        /// Replaces the contents of an existing container file. Writes the new data into the
        /// file's current chunk if it fits; otherwise frees that chunk and re-allocates, then
        /// updates the entry size/encryption flag and re-serializes the metadata.
        /// </summary>
        public bool UpdateFile(string filePath, byte[] newFileData, bool isEncrypted = false)
        {
            if (!EnsureOpen("UpdateFile")) return false;
            try
            {
                return UpdateFileCore(filePath, newFileData, isEncrypted, useAsync: false, CancellationToken.None)
                    .GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.Error($"UpdateFile failed for '{filePath}'.", ex);
                return false;
            }
        }

        public async Task<bool> UpdateFileAsync(string filePath, byte[] newFileData, bool isEncrypted = false, CancellationToken cancellationToken = default)
        {
            if (!EnsureOpen("UpdateFileAsync")) return false;
            try
            {
                return await UpdateFileCore(filePath, newFileData, isEncrypted, useAsync: true, cancellationToken);
            }
            catch (Exception ex)
            {
                Logger.Error($"UpdateFileAsync failed for '{filePath}'.", ex);
                return false;
            }
        }

        /// <summary>
        /// Reads a file's contents from the container by its container-relative path (matching is
        /// case-insensitive via the lower-cased metadata lookup). Encrypted entries — as well as
        /// containers created with full encryption — are decrypted with a path-derived nonce.
        /// Returns <c>null</c> when the container is not open, the path is unknown, or reading fails.
        /// </summary>
        public byte[] ReadFile(string filePath)
        {
            if (!EnsureOpen("ReadFile")) return null;
            try
            {
                return ReadFileCore(filePath, useAsync: false, CancellationToken.None)
                    .GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.Error($"ReadFile failed for '{filePath}'.", ex);
                return null;
            }
        }
        /// <summary>Async counterpart of <see cref="ReadFile"/> (shares one implementation).</summary>
        public async Task<byte[]> ReadFileAsync(string filePath, CancellationToken cancellationToken = default)
        {
            if (!EnsureOpen("ReadFileAsync")) return null;
            try
            {
                return await ReadFileCore(filePath, useAsync: true, cancellationToken);
            }
            catch (Exception ex)
            {
                Logger.Error($"ReadFileAsync failed for '{filePath}'.", ex);
                return null;
            }
        }

        /// <summary>
        /// Reads an entry and writes its (decrypted, if needed) bytes to a real file on disk at
        /// <paramref name="outputFilePath"/>, creating the containing directory if required.
        /// Returns <c>false</c> if the entry can't be read or the file can't be written.
        /// </summary>
        public bool ExtractFile(string filePath, string outputFilePath)
        {
            if (!EnsureOpen("ExtractFile")) return false;
            try
            {
                var fileData = ReadFile(filePath); // decrypted content
                if (fileData == null) return false;

                var directory = Path.GetDirectoryName(outputFilePath);
                // A bare file name has no directory part and is written relative to the current
                // directory.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                // An existing file at the target is overwritten.
                File.WriteAllBytes(outputFilePath, fileData);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"ExtractFile failed from '{filePath}' to '{outputFilePath}'.", ex);
                return false;
            }
        }
        /// <summary>
        /// Renames a container entry in place: changes its recorded path and persists metadata.
        /// The entry's byte <c>ChunkOffset</c> is unchanged, so the bytes stay exactly where they are;
        /// encrypted bytes are re-encrypted there under the new path.
        /// </summary>
        public bool RenameFile(string oldFilePath, string newFilePath)
        {
            try
            {
                oldFilePath = PathUtil.Normalize(oldFilePath).ToLower();
                newFilePath = PathUtil.Normalize(newFilePath).ToLower();

                var fileEntry = Metadata.FindFileEntry(oldFilePath);
                if (fileEntry == null) return false;
                // A taken target is refused, never overwritten. Lower-casing makes a case-only
                // rename resolve to the source path itself.
                if (Metadata.IsFileExists(newFilePath)) return false;

                // The path must change before RecryptAfterRename, which takes entry.FilePath as
                // the new nonce source and oldFilePath as the old one.
                fileEntry.FilePath = newFilePath;
                fileEntry.ModifiedDate = DateTime.Now;
                RecryptAfterRename(fileEntry, oldFilePath);

                UpdateMetadata();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"RenameFile failed '{oldFilePath}' -> '{newFilePath}'.", ex);
                return false;
            }
        }

        // ========================================================================
        //  SHARED CORE IMPLEMENTATIONS
        // ------------------------------------------------------------------------
        // Every public read/write/open API above is a thin wrapper around one of these cores,
        // driven by a useAsync flag. This keeps the sync and async paths provably identical
        // (same chunk-placement policy, metadata write-back and encryption handling) instead of
        // maintaining two hand-copied implementations that could drift apart.
        // ========================================================================

        private async Task<bool> UpdateFileCore(string filePath, byte[] newFileData, bool isEncrypted, bool useAsync, CancellationToken cancellationToken)
        {
            filePath = PathUtil.Normalize(filePath).ToLower();
            var fileEntry = Metadata.FindFileEntry(filePath);
            if (fileEntry is null) return false;

            // Encrypting first makes the stored length, not the plain length, drive chunk
            // allocation and the recorded size.
            newFileData = await EncryptFileDataIfNeeded(newFileData, filePath, isEncrypted, useAsync, cancellationToken);

            // Allocation compares the new length with the entry's old FileSize, and it may change
            // ChunkOffset. So it must run after encryption and before both the write and the size
            // update.
            await HandleChunkAllocation(fileEntry, newFileData.Length);
            await WriteDataToContainer(fileEntry, newFileData, useAsync, cancellationToken);
            UpdateFileEntryMetadata(fileEntry, newFileData.Length, isEncrypted);

            if (useAsync) await UpdateMetadataAsync(cancellationToken);
            else UpdateMetadata();
            return true;
        }

        private async Task<byte[]> ReadFileCore(string filePath, bool useAsync, CancellationToken cancellationToken)
        {
            filePath = PathUtil.Normalize(filePath).ToLower();
            var fileEntry = Metadata.FindFileEntry(filePath);
            if (fileEntry is null) return null;

            var fileData = await ReadFileDataFromContainer(fileEntry, useAsync, cancellationToken);
            // The nonce uses the normalized, lower-cased request path, which is the form paths are
            // stored in.
            fileData = await DecryptFileDataIfNeeded(fileData, filePath, fileEntry.IsEncrypted, useAsync, cancellationToken);
            return fileData;
        }

        public async Task<MemoryStream> ReadFileStreamAsync(string filePath, CancellationToken cancellationToken = default)
        {
            if (!EnsureOpen("ReadFileStreamAsync")) return null;
            try
            {
                var fileData = await ReadFileCore(filePath, useAsync: true, cancellationToken);
                if (fileData is null) return null;
                // writable false keeps callers from altering the returned buffer through the
                // stream.
                return new MemoryStream(fileData, writable: false);
            }
            catch (Exception ex)
            {
                Logger.Error($"ReadFileStreamAsync failed for '{filePath}'.", ex);
                return null;
            }
        }

        public bool CreateNewFolder(string folderPath)
        {
            try
            {
                // Folder paths are normalized but not lower-cased here.
                folderPath = PathUtil.Normalize(folderPath);
                // A false result leaves the metadata unwritten.
                if (!Metadata.EnsureFolderMarker(folderPath)) return false;
                UpdateMetadata();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"CreateNewFolder failed for '{folderPath}'.", ex);
                return false;
            }
        }

        /// <summary>
        /// Deletes a container folder: every entry whose path lies under it (recursively) has
        /// its data chunk freed and its entry removed, then the folder's own dummy marker and
        /// any empty parent markers are cleaned up before persisting the metadata.
        /// </summary>
        public bool DeleteFolder(string folderPath)
        {
            try
            {
                folderPath = PathUtil.Normalize(folderPath);
                if (!Metadata.IsDirectoryExists(folderPath)) return false;

                var entries = Metadata.CollectFolderEntries(folderPath);
                // Chunks are freed while the entries still hold their offsets; the entries are
                // removed afterwards.
                foreach (var entry in entries)
                {
                    if (entry.ChunkOffset >= 0 && entry.FileSize > 0)
                        Metadata.Map.AddChunk(entry.ChunkOffset, entry.FileSize, free: true);
                }
                Metadata.DeleteEntries(entries);
                Metadata.RemoveFolderMarkerIfEmpty(folderPath);
                UpdateMetadata();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"DeleteFolder failed for '{folderPath}'.", ex);
                return false;
            }
        }

        /// <summary>
        /// Renames/moves a container folder: every entry whose path lies under the old folder
        /// gets the folder prefix swapped for the new one. Chunk data never moves on disk; encrypted
        /// entries are re-encrypted in place under their new paths.
        /// </summary>
        public bool RenameFolder(string oldFolderPath, string newFolderPath)
        {
            try
            {
                oldFolderPath = PathUtil.Normalize(oldFolderPath);
                newFolderPath = PathUtil.Normalize(newFolderPath);
                // This check runs before the existence checks, so renaming any folder to itself
                // returns true, even one that does not exist.
                if (string.Equals(oldFolderPath, newFolderPath, StringComparison.OrdinalIgnoreCase))
                    return true;
                if (!Metadata.IsDirectoryExists(oldFolderPath)) return false;
                // An existing destination is refused rather than merged.
                if (Metadata.IsDirectoryExists(newFolderPath)) return false;

                var entries = Metadata.CollectFolderEntries(oldFolderPath);

                // Pre-check every destination before touching anything — target path (the folder's
                // own dummy marker counts, since IsDirectoryExists covers it) or any child — so a
                // collision can't leave the copies and originals both present with renamed children.
                var oldPrefix = PathUtil.PrefixOf(oldFolderPath);
                foreach (var entry in entries)
                {
                    // An entry whose path does not start with the old prefix gets an empty suffix
                    // and maps to the new folder path itself.
                    var suffix = entry.FilePath.StartsWith(oldPrefix, StringComparison.OrdinalIgnoreCase)
                        ? entry.FilePath.Substring(oldPrefix.Length) : "";
                    var target = string.IsNullOrEmpty(suffix) ? newFolderPath : PathUtil.Join(newFolderPath, suffix);
                    if (Metadata.FindFileEntry(target) is not null) return false; // destination taken
                }

                foreach (var entry in entries)
                {
                    var suffix = entry.FilePath.StartsWith(oldPrefix, StringComparison.OrdinalIgnoreCase)
                        ? entry.FilePath.Substring(oldPrefix.Length) : "";
                    // The old path is kept for the decryption nonce before FilePath is
                    // overwritten.
                    var oldPath = entry.FilePath;
                    entry.FilePath = string.IsNullOrEmpty(suffix) ? newFolderPath : PathUtil.Join(newFolderPath, suffix);
                    entry.ModifiedDate = DateTime.Now;
                    RecryptAfterRename(entry, oldPath);
                }
                UpdateMetadata();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"RenameFolder failed '{oldFolderPath}' -> '{newFolderPath}'.", ex);
                return false;
            }
        }

        // Opens and validates: reads id/version/keys, derives the AES key, then loads and
        // verifies the encrypted metadata blob before positioning at its end (post-metadata).
        private async Task<bool> OpenContainerCore(string containerId, byte[] aesKey, string userPassword, bool useAsync, CancellationToken cancellationToken)
        {
            var readId = await ReadContainerIdAsync(useAsync, cancellationToken);
            // Header fields are read strictly in write order, and each check throws before the
            // next field is read.
            if (readId != Id)
                throw new InvalidOperationException($"Invalid container ID id: {readId} Id: {Id}");

            ContainerVersion = await ReadContainerVersionAsync(useAsync, cancellationToken);
            if (ContainerVersion != Version)
                throw new InvalidOperationException($"Unsupported container version {ContainerVersion}");

            // Sets AesKey, which ProcessMetadataAsync below needs to decrypt and verify the
            // metadata.
            await ValidateAesKeyAsync(aesKey, containerId, useAsync, cancellationToken);
            await ValidateUserPasswordAsync(userPassword, useAsync, cancellationToken);
            IsFullEncrypted = await ReadFullEncryptionFlagAsync(useAsync, cancellationToken);

            await ReadMetadataInfoAsync(useAsync, cancellationToken);
            await ProcessMetadataAsync(useAsync, cancellationToken);
            // Skips the unused rest of the reservation after the signature length, signature and
            // metadata just read. For example, 131072 - (32 + 4 + 5000) = 126036 bytes. A result
            // of zero or less leaves the position where it is.
            int size = MetadataReservedSize - (MetadataSignatureLength + 4 + MetadataSize);

            if (size > 0) _fileStream.Seek(size, SeekOrigin.Current);
            return true;
        }

        private async Task<string> ReadContainerIdAsync(bool useAsync, CancellationToken cancellationToken)
        {
            var length = await StreamHelper.ReadInt16Async(_fileStream, useAsync, cancellationToken);
            var data = await StreamHelper.ReadBytesAsync(_fileStream, length, useAsync, cancellationToken);
            return Encoding.UTF8.GetString(data);
        }

        private async Task<string> ReadContainerVersionAsync(bool useAsync, CancellationToken cancellationToken)
        {
            var length = await StreamHelper.ReadInt16Async(_fileStream, useAsync, cancellationToken);
            var data = await StreamHelper.ReadBytesAsync(_fileStream, length, useAsync, cancellationToken);
            return Encoding.UTF8.GetString(data);
        }
        // RSA blob framing: VERSION 2.1 stores a raw 256-byte blob; other versions store an
        // Int32 length prefix followed by the blob.
        private async Task<byte[]> ReadRsaBlobAsync(bool useAsync, CancellationToken ct)
        {
            if (string.Equals(ContainerVersion, "VERSION 2.1", StringComparison.Ordinal))
                return await StreamHelper.ReadBytesAsync(_fileStream, 256, useAsync, ct);
            var length = await StreamHelper.ReadInt32Async(_fileStream, useAsync, ct);
            return await StreamHelper.ReadBytesAsync(_fileStream, length, useAsync, ct);
        }

        private async Task<bool> ReadFullEncryptionFlagAsync(bool useAsync, CancellationToken cancellationToken)
        {
            return await StreamHelper.ReadBooleanAsync(_fileStream, useAsync, cancellationToken);
        }

        private async Task ReadMetadataInfoAsync(bool useAsync, CancellationToken cancellationToken)
        {
            // The 16 bytes are the Int64 offset, Int32 size and Int32 reserved size, in that
            // order.
            byte[] buffer = await StreamHelper.ReadBytesAsync(_fileStream, 16, useAsync, cancellationToken);
            MetadataOffset = BitConverter.ToInt64(buffer, 0);
            MetadataSize = BitConverter.ToInt32(buffer, 8);
            MetadataReservedSize = BitConverter.ToInt32(buffer, 12);
        }

        internal async Task<byte[]> ReadFileDataFromContainer(Metadata.FileEntry fileEntry, bool useAsync, CancellationToken cancellationToken)
        {
            _fileStream.Seek(fileEntry.ChunkOffset, SeekOrigin.Begin);
            // Reads exactly FileSize bytes from the chunk start. FileSize is the stored length, so
            // for encrypted entries it counts encrypted bytes.
            return await StreamHelper.ReadBytesAsync(_fileStream, (int)fileEntry.FileSize, useAsync, cancellationToken);
        }
        internal async Task WriteDataToContainer(Metadata.FileEntry fileEntry, byte[] data, bool useAsync, CancellationToken cancellationToken)
        {
            _fileStream.Seek(fileEntry.ChunkOffset, SeekOrigin.Begin);
            if (useAsync)
                await _fileStream.WriteAsync(data, 0, data.Length, cancellationToken);
            else
                _fileStream.Write(data, 0, data.Length);
        }
        internal Task HandleChunkAllocation(Metadata.FileEntry fileEntry, long newDataLength)
        {
            // A payload no larger than the current one is written over the start of the existing
            // chunk. The offset stays, and the rest of that chunk is not returned to the map.
            if (newDataLength > fileEntry.FileSize)
            {
                // Release the entry's current chunk for reuse.
                if (fileEntry.ChunkOffset >= 0 && fileEntry.FileSize > 0)
                    Metadata.Map.AddChunk(fileEntry.ChunkOffset, fileEntry.FileSize, free: true);

                var chunk = Metadata.Map.FindFreeChunk(newDataLength);
                if (chunk != null)
                {
                    fileEntry.ChunkOffset = chunk.Offset;
                    chunk.IsFree = false;
                }
                else
                {
                    // No free chunk fits, so the payload goes at the current end of file, which
                    // can lie after the metadata block.
                    _fileStream.Seek(0, SeekOrigin.End);
                    fileEntry.ChunkOffset = _fileStream.Position;
                }
            }
            // The work is synchronous; returning a Task lets UpdateFileCore await it like the
            // other steps.
            return Task.CompletedTask;
        }
        // Patches the header fields that describe the metadata blob (Int64 offset, Int32 size,
        // Int32 reserved size) via an absolute seek + raw writes, then updates the cached values.
        private async Task UpdateHeaderMetadataInfoAsync(int newMetadataSize, int newMetadataReservedSize, long newMetadataOffset, CancellationToken cancellationToken = default)
        {
            // Field positions come from HeaderNavigator. The offset, size and reserved fields are
            // written back to back as 8 + 4 + 4 bytes.
            var positions = HeaderNavigator.FindMetadataHeaderPositions(_fileStream);
            _fileStream.Seek(positions.MetaOffsetFieldPos, SeekOrigin.Begin);

            byte[] offsetBytes = BitConverter.GetBytes(newMetadataOffset);
            byte[] sizeBytes = BitConverter.GetBytes(newMetadataSize);
            byte[] reservedSizeBytes = BitConverter.GetBytes(newMetadataReservedSize);

            await _fileStream.WriteAsync(offsetBytes, 0, offsetBytes.Length, cancellationToken);
            await _fileStream.WriteAsync(sizeBytes, 0, sizeBytes.Length, cancellationToken);
            await _fileStream.WriteAsync(reservedSizeBytes, 0, reservedSizeBytes.Length, cancellationToken);

            // Cached values change only after all three writes succeed.
            MetadataOffset = newMetadataOffset;
            MetadataSize = newMetadataSize;
            MetadataReservedSize = newMetadataReservedSize;
        }
        // Reads the metadata blob at MetadataOffset: [Int32 signatureLength], [signature],
        // then the encrypted metadata. Decrypts and verifies the blob and deserialises it into
        // `this.Metadata` (discarding whatever was loaded before).
        private async Task ProcessMetadataAsync(bool useAsync, CancellationToken cancellationToken)
        {
            _fileStream.Seek(MetadataOffset, SeekOrigin.Begin);
            int signatureLength = await StreamHelper.ReadInt32Async(_fileStream, useAsync, cancellationToken);
            byte[] storedSignature = await StreamHelper.ReadBytesAsync(_fileStream, signatureLength, useAsync, cancellationToken);
            // Cached for the reservation skip computed in OpenContainerCore.
            MetadataSignatureLength = signatureLength;
            byte[] encryptedMetadata = await StreamHelper.ReadBytesAsync(_fileStream, MetadataSize, useAsync, cancellationToken);

            byte[] serializedMetadata = useAsync
                ? await Task.Run(() => Security.DecryptMetadata(encryptedMetadata, AesKey), cancellationToken)
                : Security.DecryptMetadata(encryptedMetadata, AesKey);

            bool isValid = useAsync
                ? await Task.Run(() => Security.ValidateMetadata(serializedMetadata, storedSignature, AesKey), cancellationToken)
                : Security.ValidateMetadata(serializedMetadata, storedSignature, AesKey);

            // Checked before deserializing, so a failed check leaves the previous Metadata in
            // place.
            if (!isValid) throw new InvalidOperationException("Metadata integrity verification failed.");

            // Replaces the whole Metadata object. References to the old object held elsewhere no
            // longer track the container.
            Metadata = useAsync
                ? await Task.Run(() => DeserializeMetadata(new BinaryReader(new MemoryStream(serializedMetadata))), cancellationToken)
                : DeserializeMetadata(new BinaryReader(new MemoryStream(serializedMetadata)));
        }
        /// <summary>
        /// Serializes, encrypts and signs the current <see cref="Metadata"/> and writes it back
        /// to the container. Defragments the chunk map first. If the new blob no longer fits in
        /// the reserved region, it is appended to the end of the file at a larger reservation;
        /// otherwise it is written in place. The header's metadata offset/size/reserved fields
        /// are updated to match.
        /// </summary>
        public void UpdateMetadata()
        {            
            try
            {
                UpdateMetadataCore(useAsync: false, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.Critical("UpdateMetadata failed: container may be in an inconsistent state.", ex);
                throw;
            }
        }
        /// <summary>
        /// Async version of <see cref="UpdateMetadata"/>: same serialize/encrypt/sign/write-back
        /// sequence via the shared core, but awaits the container stream I/O instead of blocking.
        /// </summary>
        public async Task UpdateMetadataAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                await UpdateMetadataCore(useAsync: true, cancellationToken);
            }
            catch (Exception ex)
            {
                Logger.Critical("UpdateMetadataAsync failed: container may be in an inconsistent state.", ex);
                throw;
            }
        }

        // Shared metadata write-back: prepare (serialize/encrypt/sign) once, then either patch
        // the blob in place or append a relocated one when it outgrows its reservation.
        private async Task UpdateMetadataCore(bool useAsync, CancellationToken cancellationToken)
        {
            // Defragmented before serializing so the written map is the compacted one.
            Metadata.Map.Defragment();
            var (_, encryptedMetadata, metadataSignature) = await PrepareMetadataAsync(useAsync, cancellationToken);
            // Bytes the block needs inside its reservation: encrypted metadata, plus the
            // signature, plus the Int32 signature length. For example, 5000 + 32 + 4 = 5036. The
            // header's size field later gets only the encrypted length, which is what
            // ProcessMetadataAsync reads after the signature.
            long newMetadataSize = encryptedMetadata.Length + metadataSignature.Length + 4;
            long newMetadataReservedSize = CalculateNewReservedSize(newMetadataSize);

            // Only this comparison decides whether the block moves. MetadataNewRequiredSize
            // enlarges the reservation chosen for a relocation, but never forces a relocation by
            // itself.
            if (newMetadataSize > MetadataReservedSize)
                await WriteMetadataToNewLocation(encryptedMetadata, metadataSignature, newMetadataReservedSize, useAsync, cancellationToken);
            else
                await WriteMetadataToCurrentLocation(encryptedMetadata, metadataSignature, useAsync, cancellationToken);
        }

        private async Task<(byte[] serializedMetadata, byte[] encryptedMetadata, byte[] metadataSignature)> PrepareMetadataAsync(bool useAsync, CancellationToken cancellationToken)
        {
            var serializedMetadata = useAsync
                ? await Task.Run(() => SerializeMetadata(Metadata), cancellationToken)
                : SerializeMetadata(Metadata);

            var encryptedMetadata = useAsync
                ? await Task.Run(() => Security.EncryptMetadata(serializedMetadata, AesKey), cancellationToken)
                : Security.EncryptMetadata(serializedMetadata, AesKey);

            var metadataSignature = useAsync
                ? await Task.Run(() => Security.SignMetadata(serializedMetadata, AesKey), cancellationToken)
                : Security.SignMetadata(serializedMetadata, AesKey);

            return (serializedMetadata, encryptedMetadata, metadataSignature);
        }

        private long CalculateNewReservedSize(long requiredLength)
        {
            long newMetadataReservedSize = MetadataReservedSize;
            // Doubles until both the required length and the count-based hint from
            // ResizeMetadataSpace fit. For example, 131072 with 300000 required gives 262144, then
            // 524288. MetadataReservedSize must be positive here, or doubling never reaches the
            // target.
            while (requiredLength > newMetadataReservedSize || MetadataNewRequiredSize > newMetadataReservedSize)
                newMetadataReservedSize *= 2;

            return newMetadataReservedSize;
        }

        private async Task WriteMetadataToNewLocation(byte[] encryptedMetadata, byte[] metadataSignature, long newMetadataReservedSize, bool useAsync, CancellationToken cancellationToken)
        {
            _fileStream.Seek(0, SeekOrigin.End);
            long newMetadataOffset = _fileStream.Position;

            // The new block is fully written before the header is repointed, so a failure here
            // leaves the header describing the previous block.
            await WriteMetadataContent(metadataSignature, encryptedMetadata, (int)newMetadataReservedSize, useAsync, cancellationToken);

            // The old region is freed in the in-memory map only. The map serialized into the block
            // just written was prepared before this point, so the freed region reaches disk with
            // the next metadata write. A MetadataSize of 0 means there is no earlier block to
            // free.
            if (MetadataSize > 0)
                Metadata.Map.AddChunk(MetadataOffset, MetadataReservedSize, true);

            if (useAsync)
                await UpdateHeaderMetadataInfoAsync(encryptedMetadata.Length, (int)newMetadataReservedSize, newMetadataOffset, cancellationToken);
            else
                UpdateHeaderMetadataInfoAsync(encryptedMetadata.Length, (int)newMetadataReservedSize, newMetadataOffset).GetAwaiter().GetResult();
        }

        private async Task WriteMetadataToCurrentLocation(byte[] encryptedMetadata, byte[] metadataSignature, bool useAsync, CancellationToken cancellationToken)
        {
            _fileStream.Seek(MetadataOffset, SeekOrigin.Begin);
            await WriteMetadataContent(metadataSignature, encryptedMetadata, MetadataReservedSize, useAsync, cancellationToken);

            if (useAsync)
                await UpdateHeaderMetadataInfoAsync(encryptedMetadata.Length, MetadataReservedSize, MetadataOffset, cancellationToken);
            else
                UpdateHeaderMetadataInfoAsync(encryptedMetadata.Length, MetadataReservedSize, MetadataOffset).GetAwaiter().GetResult();
        }

        private async Task WriteMetadataContent(byte[] metadataSignature, byte[] encryptedMetadata, int reservedSize, bool useAsync, CancellationToken cancellationToken)
        {
            // leaveOpen keeps the container stream open when the writer is disposed.
            using (var writer = new BinaryWriter(_fileStream, Encoding.UTF8, leaveOpen: true))
            {
                // The length prefix goes through the writer in both modes. BinaryWriter passes its
                // bytes straight to the stream, so the prefix lands before a signature written
                // with WriteAsync.
                writer.Write(metadataSignature.Length);
                if (useAsync)
                    await _fileStream.WriteAsync(metadataSignature, 0, metadataSignature.Length, cancellationToken);
                else
                    writer.Write(metadataSignature);

                if (useAsync)
                    await _fileStream.WriteAsync(encryptedMetadata, 0, encryptedMetadata.Length, cancellationToken);
                else
                    writer.Write(encryptedMetadata);

                // Zero-fills the rest of the reservation. For example, 131072 - 5000 - 32 - 4 =
                // 126036 bytes. When the content fills the reservation exactly, nothing is added.
                int paddingSize = reservedSize - encryptedMetadata.Length - metadataSignature.Length - 4;
                if (paddingSize > 0)
                {
                    byte[] padding = new byte[paddingSize];
                    if (useAsync)
                        await _fileStream.WriteAsync(padding, 0, paddingSize, cancellationToken);
                    else
                        writer.Write(padding);
                }
            }
        }

        // --- Serialization ---
        // Metadata blob format (before encryption): [Int32 entryCount] then per entry:
        // [Int32 fileId][Int16 pathLength][path bytes][Int64 fileSize]
        // [Int64 createdTicks][Int64 modifiedTicks][Int64 chunkOffset]
        // [byte isDummy][byte isEncrypted], followed by the serialized chunk map.
        private byte[] SerializeMetadata(Metadata metadata)
        {
            using (var memStream = new MemoryStream())
            using (var writer = new BinaryWriter(memStream))
            {
                var entries = metadata.fileEntries;
                writer.Write(entries.Count);
                foreach (var entry in entries)
                {
                    var filePathBytes = Encoding.UTF8.GetBytes(entry.FilePath);
                    writer.Write(entry.FileId);
                    // The path length is the UTF-8 byte count stored as an Int16, so a path must
                    // stay within 32767 bytes.
                    writer.Write((short)filePathBytes.Length);
                    writer.Write(filePathBytes);
                    writer.Write(entry.FileSize);
                    writer.Write(entry.CreatedDate.Ticks);
                    writer.Write(entry.ModifiedDate.Ticks);
                    writer.Write(entry.ChunkOffset);
                    // The marker flag is computed from the path, not taken from the entry.
                    writer.Write(PathUtil.IsDummy(entry.FilePath));
                    writer.Write(entry.IsEncrypted);
                }
                SerializeChunkMap(writer, metadata.Map);
                return memStream.ToArray();
            }
        }
        private Metadata DeserializeMetadata(BinaryReader reader)
        {
            var metadata = new Metadata();

            int fileCount = reader.ReadInt32();
            for (int i = 0; i < fileCount; i++)
            {
                int fileId = reader.ReadInt32();
                short filePathLen = reader.ReadInt16();
                var filePathBytes = reader.ReadBytes(filePathLen);
                var filePath = Encoding.UTF8.GetString(filePathBytes).Replace('/', '\\'); // normalize once at load
                long fileSize = reader.ReadInt64();
                DateTime createdDate = new DateTime(reader.ReadInt64());
                DateTime modifiedDate = new DateTime(reader.ReadInt64());
                long chunkOffset = reader.ReadInt64();
                reader.ReadBoolean(); // isDummy; a folder marker is also known by its path
                bool isEncrypted = reader.ReadBoolean();

                // Dummy folder-marker entries are loaded too: they are what keeps an empty folder.
                metadata.AddFileEntry(fileId, filePath, fileSize, createdDate, modifiedDate, chunkOffset, isEncrypted);
            }
            // The chunk map follows the entries directly, so the loop above must consume exactly
            // the bytes SerializeMetadata wrote for each entry.
            metadata.Map = DeserializeChunkMap(reader);
            return metadata;
        }
        private void SerializeChunkMap(BinaryWriter writer, ChunkMap map)
        {
            // Per chunk: Int64 offset, Int64 size and bool free, 17 bytes, matching
            // DeserializeChunkMap.
            writer.Write(map.Chunks.Count);
            foreach (var chunk in map.Chunks)
            {
                writer.Write(chunk.Offset);
                writer.Write(chunk.Size);
                writer.Write(chunk.IsFree);
            }
        }
        private ChunkMap DeserializeChunkMap(BinaryReader reader)
        {
            var map = new ChunkMap();
            int chunkCount = reader.ReadInt32();
            for (int i = 0; i < chunkCount; i++)
            {
                long offset = reader.ReadInt64();
                long size = reader.ReadInt64();
                bool isFree = reader.ReadBoolean();
                map.Chunks.Add(new ChunkMap.ChunkEntry { Offset = offset, Size = size, IsFree = isFree });
            }
            return map;
        }
        // Reads the stored RSA-wrapped AES key, verifies it matches the supplied key, then derives
        // the per-container AES key (from the key and containerId) used for metadata crypto.
        private async Task ValidateAesKeyAsync(byte[] aesKey, string containerId, bool useAsync, CancellationToken ct)
        {
            var storedAesKey = await ReadRsaBlobAsync(useAsync, ct);
            var decryptedAesKey = useAsync
                ? await Task.Run(() => RSAHelper.DecryptRsaKey(storedAesKey), ct)
                : RSAHelper.DecryptRsaKey(storedAesKey);
            // Compared before deriving, so a wrong key throws with AesKey unchanged. SequenceEqual
            // throws on a null aesKey.
            if (!decryptedAesKey.SequenceEqual(aesKey)) throw new InvalidOperationException("Invalid key!");
            AesKey = Security.DeriveKey(aesKey, containerId);
        }
        private async Task ValidateUserPasswordAsync(string userPassword, bool useAsync, CancellationToken ct)
        {
            var storedPwd = await ReadRsaBlobAsync(useAsync, ct);
            var decryptedPwd = useAsync
                ? await Task.Run(() => RSAHelper.DecryptRsaKey(storedPwd), ct)
                : RSAHelper.DecryptRsaKey(storedPwd);
            // Ordinal comparison against the decoded UTF-8 password. This runs only after the key
            // check has passed.
            if (Encoding.UTF8.GetString(decryptedPwd) != userPassword)
                throw new InvalidOperationException("Invalid password!");
        }

        internal async Task<byte[]> EncryptFileDataIfNeeded(byte[] fileData, string filePath, bool isEncrypted, bool useAsync, CancellationToken cancellationToken)
        {
            // Uses the same transform as decryption. The nonce comes from the path, so the stored
            // bytes are tied to it.
            if (IsFullEncrypted | isEncrypted)
            {
                if (useAsync)
                {
                    return await Task.Run(() => Security.File_EncryptDecrypt(fileData, Security.GenerateNonce(filePath)), cancellationToken);
                }
                else
                {
                    return Security.File_EncryptDecrypt(fileData, Security.GenerateNonce(filePath));
                }
            }
            return fileData;
        }
        internal async Task<byte[]> DecryptFileDataIfNeeded(byte[] fileData, string filePath, bool isFileEncrypted, bool useAsync, CancellationToken cancellationToken)
        {
            // IsFullEncrypted forces decryption even when the entry's own flag is false.
            if (IsFullEncrypted | isFileEncrypted)
            {
                if (useAsync)
                {
                    return await Task.Run(() => Security.File_EncryptDecrypt(fileData, Security.GenerateNonce(filePath)), cancellationToken);
                }
                else
                {
                    return Security.File_EncryptDecrypt(fileData, Security.GenerateNonce(filePath));
                }
            }
            return fileData;
        }
        // File encryption is keyed by the entry's path, so a renamed entry's bytes are decrypted
        // with the old path's nonce and encrypted with the new one, in the same chunk.
        private void RecryptAfterRename(Metadata.FileEntry entry, string oldPath)
        {
            // Plain entries, folder markers (offset -1) and empty entries have nothing to
            // re-encrypt.
            if (!(IsFullEncrypted | entry.IsEncrypted) || entry.ChunkOffset < 0 || entry.FileSize <= 0) return;
            var data = ReadFileDataFromContainer(entry, useAsync: false, CancellationToken.None).GetAwaiter().GetResult();
            // File_EncryptDecrypt serves both directions: the inner call strips the old path's
            // nonce, the outer one applies the new path's nonce. The result goes back into the
            // same chunk, and FileSize stays unchanged.
            data = Security.File_EncryptDecrypt(Security.File_EncryptDecrypt(data, Security.GenerateNonce(oldPath)), Security.GenerateNonce(entry.FilePath));
            WriteDataToContainer(entry, data, useAsync: false, CancellationToken.None).GetAwaiter().GetResult();
        }

        internal static void UpdateFileEntryMetadata(Metadata.FileEntry fileEntry, long newFileSize, bool isEncrypted)
        {
            fileEntry.FileSize = newFileSize;
            fileEntry.ModifiedDate = DateTime.Now;
            // IsEncrypted takes the argument as given; reads still decrypt when IsFullEncrypted is
            // set.
            fileEntry.IsEncrypted = isEncrypted;
        }
    }
}
