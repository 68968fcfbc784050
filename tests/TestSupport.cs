/*
 * Helpers shared by the tests: a temporary folder that is removed afterwards, and a way to run
 * SyncEngine.RunSyncAsync as Form1 does while collecting its log lines.
 */
using EasySyncFiles.Models;
using EasySyncFiles.Services;

namespace EasySyncFiles.Tests;

public sealed class TempFolder : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "easysync_test_" + Guid.NewGuid().ToString("N"));

    public TempFolder() => Directory.CreateDirectory(Root);

    public string PathOf(string relativePath) => Path.Combine(Root, relativePath);

    /// <summary>
    /// Writes a file, creating its folders, and gives it the modified time when one is passed.
    /// </summary>
    public void Write(string relativePath, string content, DateTime? modifiedUtc = null)
    {
        string path = PathOf(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        if (modifiedUtc is DateTime time) File.SetLastWriteTimeUtc(path, time);
    }

    public string Read(string relativePath) => File.ReadAllText(PathOf(relativePath));

    public bool Has(string relativePath) => File.Exists(PathOf(relativePath));

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch { }
    }
}

internal static class Engine
{
    public static readonly DateTime OldTime = new(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);

    /// <summary>
    /// The progress sink calls onReport at once on the engine's thread, so a test can react to a
    /// report while the file is still being copied.
    /// </summary>
    public static (SyncResult Result, List<string> Log) Run(AppSettings settings, CancellationToken token = default, Action<SyncProgressInfo>? onReport = null)
    {
        var log = new List<string>();
        SyncResult result = new SyncEngine()
            .RunSyncAsync(settings, new Sink(onReport), line => { lock (log) log.Add(line); }, token)
            .GetAwaiter().GetResult();
        return (result, log);
    }

    private sealed class Sink(Action<SyncProgressInfo>? onReport) : IProgress<SyncProgressInfo>
    {
        public void Report(SyncProgressInfo value) => onReport?.Invoke(value);
    }
}
