/*
 * A local or network folder as a sync endpoint. ListFiles walks the tree depth-first and keys files
 * by '/'-separated relative path. Copies into the folder go through a temporary file in chunks, with
 * progress and cancellation, and deleted files are moved into the _Trash folder under the root
 * instead of being removed.
 */
using System.Diagnostics;
using EasySyncFiles.Models;

namespace EasySyncFiles.Services;

public sealed class LocalEndpoint : ISyncEndpoint
{
    /// <summary>The folder under the root that receives deleted files; it is never listed.</summary>
    private const string TrashFolderName = "_Trash";

    private const int ChunkSize = 1024 * 1024;

    private readonly string _root;

    public string DisplayName { get; }
    public string NormalizedRoot => _root.ToLowerInvariant();
    public bool IsFtp => false;

    public LocalEndpoint(string path)
    {
        DisplayName = path;
        _root = Path.GetFullPath(path.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Nothing to open for a folder. A missing root is not an error: it lists as empty and is
    /// created by the first copy into it.
    /// </summary>
    public void Connect(Action<string> log)
    {
    }

    public string GetFullPath(string relativePath) =>
        Path.Combine(_root, ExclusionMatcher.NormalizeRelativePath(relativePath).Replace('/', Path.DirectorySeparatorChar));

    public Dictionary<string, FileMetadata> ListFiles(ExclusionMatcher exclusions, Action<string> log, CancellationToken token, out bool listingOk)
    {
        var result = new Dictionary<string, FileMetadata>(StringComparer.OrdinalIgnoreCase);
        listingOk = true;
        if (!Directory.Exists(_root))
            return result;

        var stack = new Stack<(string fullDir, string relativeDir)>();
        stack.Push((_root, string.Empty));

        while (stack.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            var (fullDir, relativeDir) = stack.Pop();

            try
            {
                var dirInfo = new DirectoryInfo(fullDir);
                foreach (var dir in dirInfo.GetDirectories())
                {
                    string rel = relativeDir.Length == 0 ? dir.Name : relativeDir + "/" + dir.Name;
                    bool isTrash = relativeDir.Length == 0 && dir.Name.Equals(TrashFolderName, StringComparison.OrdinalIgnoreCase);
                    if (!isTrash && !exclusions.IsExcluded(rel))
                        stack.Push((dir.FullName, rel));
                }

                foreach (var file in dirInfo.GetFiles())
                {
                    string rel = relativeDir.Length == 0 ? file.Name : relativeDir + "/" + file.Name;
                    result[rel] = new FileMetadata(file.LastWriteTimeUtc, file.Length);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                listingOk = false;
                log($"⚠ Could not list {fullDir}: {ex.Message}");
            }
        }

        return result;
    }

    /// <summary>
    /// Copies into a temporary file beside the destination and then puts it in place, so a
    /// cancelled or failed copy leaves the old destination file as it was. The copy gets the
    /// source's time, so the next comparison sees the two files as matching. Progress is the
    /// percent copied and the speed in MB/s.
    /// </summary>
    public void CopyFileToLocal(string sourceFullPath, string relativePath, DateTime sourceModifiedUtc, Action<double, double> onFileProgress, CancellationToken token)
    {
        string destPath = GetFullPath(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
        string tempPath = destPath + ".easysync.tmp";

        try
        {
            using (var source = new FileStream(sourceFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var dest = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
            {
                var buffer = new byte[ChunkSize];
                long length = source.Length;
                long copied = 0;
                var watch = Stopwatch.StartNew();
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    dest.Write(buffer, 0, read);
                    copied += read;
                    double seconds = Math.Max(watch.Elapsed.TotalSeconds, 0.001);
                    onFileProgress(length > 0 ? copied * 100.0 / length : 100, copied / seconds / 1_048_576.0);
                }
            }

            if (File.Exists(destPath))
                File.Delete(destPath);
            File.Move(tempPath, destPath);
            File.SetLastWriteTimeUtc(destPath, sourceModifiedUtc);
        }
        finally
        {
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
        }
    }

    /// <summary>
    /// Moves the file to the same relative path under _Trash, replacing an older trashed copy.
    /// </summary>
    public void DeleteFile(string relativePath, Action<string> log)
    {
        string trashPath = GetFullPath(TrashFolderName + "/" + relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(trashPath)!);
        if (File.Exists(trashPath))
            File.Delete(trashPath);
        File.Move(GetFullPath(relativePath), trashPath);
    }

    public void Dispose()
    {
    }
}
