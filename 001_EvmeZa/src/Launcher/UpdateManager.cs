/*
 * Runs a launcher self-update from shared static state. The expected order is AddUpdateFile for
 * each file, then StartUpdateProcess to reopen media read-write and connect, then
 * GetNextUpdateFileId and AppendBufferToFile repeatedly until the returned id is 0, then
 * PatchAllFiles. PatchAllFiles decompresses every received buffer and writes each file either as a
 * loose file under the working directory or into a packed container. It then records the new
 * version and either reopens media read-only and marks the launcher ready, or writes a replacement
 * executable and restarts through a shell command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EvmeZa.Launcher.Objects;
using EvmeZa.Utilities;
using Dallevo.Core.Container;
using Dallevo.Core.Logging;
namespace EvmeZa.Launcher;

public static class UpdateManager
{
 /// <summary>
 /// Blocks a second StartUpdateProcess and gates GetNextUpdateFileId; only the exception path of
 /// StartUpdateProcess clears it.
 /// </summary>
 private static bool updateInProgress;

 private static bool versionVerified = false;

 private static bool updateRequired = false;

 private static uint newVersion = 0u;

 private static string downloadServerIP = string.Empty;

 private static int downloadServerPort = 0;

 /// <summary>
 /// The file whose bytes are being received; the next GetNextUpdateFileId call moves it into
 /// DownloadedFiles.
 /// </summary>
 private static DownloadFile currentFile = null;

 /// <summary>
 /// Pending queue, consumed from index 0 so files download in the order they were added.
 /// </summary>
 private static List<DownloadFile> updateFiles = new List<DownloadFile>();

 private static List<DownloadFile> downloadedFiles = new List<DownloadFile>();

 private static IProgress<int> progressReporter;

 public static bool VersionVerified
 {
 get
 {
 return versionVerified;
 }
 set
 {
 versionVerified = value;
 }
 }

 public static bool UpdateRequired
 {
 get
 {
 return updateRequired;
 }
 set
 {
 updateRequired = value;
 }
 }

 public static uint NewVersion
 {
 get
 {
 return newVersion;
 }
 set
 {
 newVersion = value;
 }
 }

 public static string DownloadServerIP
 {
 get
 {
 return downloadServerIP;
 }
 set
 {
 downloadServerIP = value;
 }
 }

 public static int DownloadServerPort
 {
 get
 {
 return downloadServerPort;
 }
 set
 {
 downloadServerPort = value;
 }
 }

 private static DownloadFile CurrentFile
 {
 get
 {
 return currentFile;
 }
 set
 {
 currentFile = value;
 }
 }

 private static List<DownloadFile> UpdateFiles
 {
 get
 {
 return updateFiles;
 }
 set
 {
 updateFiles = value;
 }
 }

 private static List<DownloadFile> DownloadedFiles
 {
 get
 {
 return downloadedFiles;
 }
 set
 {
 downloadedFiles = value;
 }
 }

 public static IProgress<int> ProgressReporter
 {
 get
 {
 return progressReporter;
 }
 set
 {
 progressReporter = value;
 }
 }

 public static async Task StartUpdateProcess()
 {
 try
 {
 if (updateInProgress)
 {
 return;
 }
 // Set before the first await, so a call made while this one is still awaiting returns at once.
 updateInProgress = true;
 await ContainerManager.CloseContainers();
 if (!(await ContainerManager.OpenMedia(FileAccess.ReadWrite)))
 {
 UI.ShowMessageBox("Failed to open media! Please do not try to access the game folder while updating.\nThe launcher will now close.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None, MessageBoxOptions.None);
 UI.Shutdown(0);
 }
 else
 {
 // Containers are opened again after the media reopens read-write, which also needs the queue
 // filled beforehand so the packed folder names are known.
 await OpenPackedContainers();
 string patchDir = Path.Combine(Globals.WorkingDirectory, "Patch");
 if (Directory.Exists(patchDir))
 {
 // Deleting and recreating leaves an empty Patch folder for each run.
 Directory.Delete(patchDir, recursive: true);
 }
 Directory.CreateDirectory(patchDir);
 await Session.ConnectAsync(DownloadServerIP, DownloadServerPort);
 }
 }
 catch (Exception ex)
 {
 Logger.Error("Error in StartUpdateProcess", ex);
 // Clearing the flag lets a later call retry; the media-failure branch leaves it set because the
 // launcher is shut down.
 updateInProgress = false;
 }
 }

 private static async Task OpenPackedContainers()
 {
 try
 {
 List<string> checkList = new List<string>();
 foreach (DownloadFile file in UpdateFiles)
 {
 if (file.DoPack == 1)
 {
 string folderName = file.FilePath.Contains('\\') ? file.FilePath.Substring(0, file.FilePath.IndexOf('\\')) : file.FilePath;
 if (!checkList.Contains(folderName))
 {
 // Each distinct folder is opened once, and "update.mix" is never opened here.
 if (folderName != "update.mix")
 {
 checkList.Add(folderName);
 }
 }
 }
 }
 foreach (string item in checkList)
 {
 try
 {
 await ContainerManager.TryOpenContainer(item);
 }
 catch (Exception exc)
 {
 Logger.Error("[UpdateManager] Unable to close MIX: " + item, exc);
 }
 }
 }
 catch (Exception ex)
 {
 Logger.Error("Error encountered while closing remaining archives", ex);
 }
 }

 public static Task AddUpdateFile(DownloadFile file)
 {
 try
 {
 UpdateFiles.Add(file);
 }
 catch (Exception ex)
 {
 Logger.Error("Failed to add file to download queue", ex);
 }
 return Task.CompletedTask;
 }

 public static Task<uint> GetNextUpdateFileId()
 {
 if (!updateInProgress)
 {
 return Task.FromResult(0u);
 }
 // Reaching this call means the previous file's bytes are complete, so it counts as downloaded.
 if (CurrentFile != null)
 {
 DownloadedFiles.Add(CurrentFile);
 }
 CurrentFile = null;
 try
 {
 // Progress is downloaded over downloaded plus queued, e.g. 3 done and 1 queued gives 3 / 4 * 100
 // = 75; an empty total reports 0.
 int totalWork = UpdateFiles.Count + DownloadedFiles.Count;
 int pct = 0;
 if (totalWork > 0)
 {
 pct = (int)((float)DownloadedFiles.Count / totalWork * 100f);
 }
 pct = Math.Clamp(pct, 0, 100);
 ProgressReporter?.Report(pct);
 // An id of 0 means nothing is left; 0 is also returned when no update is running or on error.
 if (UpdateFiles.Count == 0)
 {
 return Task.FromResult(0u);
 }
 CurrentFile = UpdateFiles[0];
 UpdateFiles.RemoveAt(0);
 return Task.FromResult(CurrentFile.FileId);
 }
 catch (Exception ex)
 {
 Logger.Error("Error in GetNextUpdateFileId", ex);
 }
 return Task.FromResult(0u);
 }

 public static async Task AppendBufferToFile(byte[] buffer)
 {
 try
 {
 // Bytes can only be appended after GetNextUpdateFileId has returned a non-zero id; otherwise the
 // launcher shuts down.
 if (CurrentFile == null)
 {
 Logger.Error("No unfinished file handles.", null);
 UI.ShowMessageBox("No unfinished file handles.", "Corrupted launcher - Failed to update.", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None, MessageBoxOptions.None);
 UI.Shutdown(0);
 }
 else
 {
 CurrentFile.FileBuffer.AddRange(buffer);
 }
 }
 catch (Exception ex)
 {
 Logger.Error("Error in AppendBufferToFile", ex);
 }
 }

 /// <summary>
 /// Replaces each downloaded buffer in place with its decompressed bytes; any failure returns
 /// false, leaving earlier files already decompressed.
 /// </summary>
 private static async Task<bool> DecompressDownloadedFiles()
 {
 try
 {
 foreach (DownloadFile file in DownloadedFiles)
 {
 using (MemoryStream uncompressedBuffer = new MemoryStream())
 {
 using (MemoryStream compressedStream = new MemoryStream(file.FileBuffer.ToArray()))
 {
 // The first six bytes are skipped and the rest is read as a raw deflate stream.
 compressedStream.Seek(6L, SeekOrigin.Begin);
 using (DeflateStream decStream = new DeflateStream(compressedStream, CompressionMode.Decompress))
 {
 await decStream.CopyToAsync(uncompressedBuffer);
 }
 }
 file.FileBuffer = uncompressedBuffer.ToArray().ToList();
 }
 }
 return true;
 }
 catch (Exception ex)
 {
 Logger.Error("Error in PatchFile", ex);
 }
 return false;
 }

 public static async Task PatchAllFiles()
 {
 try
 {
 // All files are decompressed before the containers are locked, so a bad buffer stops the update
 // before anything is written.
 if (!(await DecompressDownloadedFiles()))
 {
 Logger.Error("Error in PatchAllFiles, unable to uncompress", null);
 UI.ShowMessageBox("Failed to uncompress file!", "Error", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None, MessageBoxOptions.None);
 UI.Shutdown(0);
 return;
 }
 if (!(await ContainerManager.WaitForOpenAndLock()))
 {
 Logger.Error("Error in PatchAllFiles, unable to open for patching", null);
 UI.ShowMessageBox("Failed to merge files! Please do not try to access the game folder while updating.\nThe launcher will now close.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None, MessageBoxOptions.None);
 UI.Shutdown(0);
 return;
 }
 bool launcherUpdated = false;
 byte[] launcherBytes = new byte[0];
 foreach (DownloadFile file in DownloadedFiles)
 {
 // DoPack 0 means a loose file; any other value goes to a container below.
 if (file.DoPack == 0)
 {
 string currentName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
 // A file named like the running executable cannot be overwritten while it runs, so its bytes are
 // held for the restart step.
 if (file.FileName == currentName)
 {
 launcherUpdated = true;
 launcherBytes = file.FileBuffer.ToArray();
 continue;
 }
 string filePath = Path.Combine(Globals.WorkingDirectory, file.FilePath);
 string targetPath = Path.Combine(filePath, file.FileName);
 // Both the folder and the full target are checked, so a FilePath or FileName holding ".." or a
 // rooted path cannot write outside the working directory; such files are logged and skipped
 // without stopping the update.
 if (!IsWithinDirectory(Globals.WorkingDirectory, filePath) || !IsWithinDirectory(Globals.WorkingDirectory, targetPath))
 {
 Logger.Error("Error in PatchAllFiles, invalid file path: " + targetPath, null);
 continue;
 }
 if (!Directory.Exists(filePath))
 {
 Directory.CreateDirectory(filePath);
 }
 File.WriteAllBytes(targetPath, file.FileBuffer.ToArray());
 continue;
 }
 string folderName = file.FilePath.Contains('\\') ? file.FilePath.Substring(0, file.FilePath.IndexOf('\\')) : file.FilePath;
 Container targetMIX = await ContainerManager.GetContainer(folderName);
 if (targetMIX == null)
 {
 Logger.Error("Error in PatchAllFiles, cannot open MIX: " + folderName, null);
 UI.ShowMessageBox("Failed to open MIX! Please do not try to access the game folder while updating.\nThe launcher will now close.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None, MessageBoxOptions.None);
 UI.Shutdown(0);
 return;
 }
 string relativeFilePath = file.FilePath.Substring(Math.Min(file.FilePath.Length, folderName.Length + 1));
 // Entry names inside a container use forward slashes and lower case, e.g. "ui/icons/logo.png".
 targetMIX.AddFile(Path.Combine(relativeFilePath, file.FileName).Replace('\\', '/').ToLower(), file.FileBuffer.ToArray());
 }
 // The version advances only after every file is placed; each early return above leaves the old
 // version in place.
 Globals.ClientVersion = NewVersion;
 await ContainerManager.PatchVersionFile(NewVersion);
 await ContainerManager.CloseContainers();
 if (!launcherUpdated)
 {
 await ContainerManager.OpenMedia(FileAccess.Read);
 await UI.InvokeMainWindowAsync(async (MainWindow w) => await w.LauncherReady(), DispatcherPriority.Render);
 return;
 }
 string filename = Path.Combine(Globals.WorkingDirectory, "NewLauncherExe.tmp");
 File.WriteAllBytes(filename, launcherBytes);
 // Queued on the UI thread without awaiting, so the restart below does not wait for the text to
 // refresh.
 Application.Current.Dispatcher.BeginInvoke(new Func<Task>(async () => await ((MainWindow)Application.Current.MainWindow).UpdateVersionText()), Array.Empty<object>());
 await RestartApplication(filename);
 }
 catch (Exception ex)
 {
 Logger.Error("Error in PatchAllFiles", ex);
 UI.ShowMessageBox("Failed to merge files! Please do not try to access the game folder while updating.\nThe launcher will now close.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None, MessageBoxOptions.None);
 UI.Shutdown(0);
 }
 }

 /// <summary>
 /// True when path equals baseDirectory or lies beneath it after both are made absolute; an empty
 /// argument stands for the current directory.
 /// </summary>
 private static bool IsWithinDirectory(string baseDirectory, string path)
 {
 string basePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory));
 string fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path));
 // The trailing separator keeps a sibling such as "C:\\GameOld" from matching the base "C:\\Game",
 // and comparison ignores case.
 string prefix = basePath.EndsWith(Path.DirectorySeparatorChar) ? basePath : basePath + Path.DirectorySeparatorChar;
 return string.Equals(fullPath, basePath, StringComparison.OrdinalIgnoreCase) || fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
 }

 private static async Task RestartApplication(string filePath)
 {
 string currentPath = Process.GetCurrentProcess().MainModule.FileName;
 ProcessStartInfo psi = new ProcessStartInfo("cmd.exe")
 {
 WindowStyle = ProcessWindowStyle.Hidden,
 CreateNoWindow = true,
 // ping waits about three seconds, so this launcher has exited and its file is free to replace.
 Arguments = $"/c ping -n 4 localhost > nul & move /Y \"{filePath}\" \"{currentPath}\" && start \"\" \"{currentPath}\""
 };
 try
 {
 try
 {
 Process.Start(psi);
 }
 catch (IOException ioException)
 {
 await Log.WriteAsync(Log.LogLevel.Error, Log.LogType.Connection, "[Launcher Updater]", "Expected exception, win10- taskkill " + ioException.Message);
 await Task.Delay(2000);
 Process.Start(psi);
 }
 catch (Exception exc)
 {
 Logger.Error("Error in WriteUpdaterAndExit", exc);
 }
 }
 finally
 {
 // The launcher shuts down whether or not the shell command started, because the command has to
 // replace this executable after it exits.
 UI.Shutdown(0);
 }
 }
}
