/*
 * Appends formatted log events to a text file and rolls it over by size, keeping numbered older
 * copies. Each event is formatted outside the lock. Then, under one lock, the sink rotates the
 * file if it has reached the limit and appends the text, so writes and rotations through the same
 * sink instance never overlap.
 */
using System;
using System.IO;
using System.Text;

namespace Dallevo.Core.Logging;

public sealed class FileLogSink : ILogSink
{
    private readonly string _path;
    private readonly long? _maxBytes;           // null = 不限制
    private readonly int _rollFiles;            // 最多保留文件数 
    private readonly object _gate = new();

    public FileLogSink(string path, long? maxBytes = 5_000_000, int rollFiles = 3)
    {
        _path = path ?? throw new ArgumentNullException(nameof(path));
        _maxBytes = maxBytes;
        // A rollFiles value below 1 is raised to 1; with 1, rotation keeps no copies and simply
        // deletes the full file.
        _rollFiles = Math.Max(1, rollFiles);
        var dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
    }

    public void Write(LogEvent e)
    {
        var line = Format(e);
        lock (_gate)
        {
            RollIfNeeded();
            File.AppendAllText(_path, line, Encoding.UTF8);
        }
    }

    private void RollIfNeeded()
    {
        if (_maxBytes == null) return;

        var fi = new FileInfo(_path);
        if (!fi.Exists || fi.Length < _maxBytes.Value) return;

        // 轮转：file.log -> file.log.1 -> file.log.2 ... 删除最旧
        for (int i = _rollFiles - 1; i >= 1; i--)
        {
            // With rollFiles 3: at i=2, file.log.2 is deleted and file.log.1 moves to file.log.2.
            // At i=1, file.log moves to file.log.1. This leaves at most rollFiles−1 backups.
            var older = (i == 1) ? _path : $"{_path}.{i - 1}";
            var newer = $"{_path}.{i}";
            if (File.Exists(newer)) File.Delete(newer);
            if (File.Exists(older)) File.Move(older, newer);
        }
        if (File.Exists(_path)) File.Delete(_path);
        // 下次写入会重新创建文件
    }

    private static string Format(LogEvent e)
    {
        var sb = new StringBuilder();
        sb.Append('[').Append(e.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("] ");
        sb.Append('[').Append(e.Level.ToString().ToUpperInvariant()).Append("] ");
        sb.Append("[Thread-").Append(e.ThreadId).Append("] ");
        sb.AppendLine(e.Message);
        if (e.Exception != null)
        {
            // 展开内层异常
            var ex = e.Exception;
            while (ex != null)
            {
                sb.AppendLine($"Exception: {ex.GetType().Name}: {ex.Message}");
                sb.AppendLine(ex.StackTrace);
                ex = ex.InnerException;
                if (ex != null) sb.AppendLine("---- Inner Exception ----");
            }
        }
        return sb.ToString();
    }
}
