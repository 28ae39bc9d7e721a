/*
 * Checks the static Logger together with a FileLogSink: the minimum level filter, rolling into
 * numbered files with a bounded file count, inner exceptions in the written text, and the sink's
 * default size limit. Logger state is global, so Dispose sets Logger.MinimumLogLevel back to Debug
 * and also deletes the test's temporary folder.
 */
using Dallevo.Core.Logging;
using Xunit;

namespace Dallevo.Core.Tests;

public sealed class LoggingTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("logging-tests").FullName;

    public void Dispose()
    {
        Logger.MinimumLogLevel = LogLevel.Debug;
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void File_sink_rolls_within_its_file_count_skips_entries_below_the_minimum_and_writes_inner_exceptions()
    {
        string path = Path.Combine(_folder, "logs", "test.log");
        Logger.Configure(logger =>
        {
            // With a limit of 300 and a count of 3, twenty entries roll over several times, yet
            // only test.log, .1 and .2 may remain, and the newest entry must still be among them.
            logger.AddSink(new FileLogSink(path, 300, 3));
            logger.MinimumLevel = LogLevel.Info;
        });

        Logger.Debug("below the minimum");
        for (int i = 0; i < 20; i++)
            Logger.Info($"entry {i}");
        Logger.Error("failed", new InvalidOperationException("outer", new IOException("the inner cause")));

        string[] files = Directory.GetFiles(Path.GetDirectoryName(path)!).Order().ToArray();
        Assert.Equal(new[] { path, path + ".1", path + ".2" }, files);
        string text = string.Concat(files.Select(File.ReadAllText));
        Assert.DoesNotContain("below the minimum", text);
        Assert.Contains("entry 19", text);
        Assert.Contains("IOException: the inner cause", text);
    }

    [Fact]
    public void File_sink_with_the_default_limit_rolls_a_file_of_five_megabytes()
    {
        string path = Path.Combine(_folder, "default.log");
        var sink = new FileLogSink(path);
        // One 5,000,000-character message. The second write must find the file at the default
        // limit and roll it into .1.
        var entry = new LogEvent(DateTimeOffset.Now, LogLevel.Info, 1, new string('x', 5_000_000), null);

        sink.Write(entry);
        sink.Write(entry);

        Assert.True(File.Exists(path + ".1"));
    }
}
