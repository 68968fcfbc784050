/*
 * The engine calls an endpoint in order: Connect, then ListFiles keyed by relative path, then
 * DeleteFile as needed, and disposes it at the end.
 */
using EasySyncFiles.Models;

namespace EasySyncFiles.Services;

/// <summary>
/// A synchronization endpoint: either a local directory or an FTP server directory,
/// abstracted so the sync engine can treat both uniformly.
/// </summary>
public interface ISyncEndpoint : IDisposable
{
    string DisplayName { get; }
    string NormalizedRoot { get; }
    bool IsFtp { get; }

    void Connect(Action<string> log);

    /// <summary>
    /// A false listingOk makes two-way sync skip deletions for that run.
    /// </summary>
    Dictionary<string, FileMetadata> ListFiles(ExclusionMatcher exclusions, Action<string> log, CancellationToken token, out bool listingOk);

    void DeleteFile(string relativePath, Action<string> log);
}
