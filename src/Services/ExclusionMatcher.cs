/*
 * Decides which folders a sync leaves out. It is built from the comma-separated "excluded folders"
 * text, where each entry is a folder path relative to the sync root, and it also gives the
 * '/'-separated form of relative paths that both endpoints use as keys.
 */
namespace EasySyncFiles.Services;

public sealed class ExclusionMatcher
{
    private readonly List<string> _excluded;

    /// <summary>
    /// Entries may use '\' or '/' and surrounding blanks or slashes, so " bk\oldest\ " and
    /// "bk/oldest" name the same folder. Empty entries are ignored.
    /// </summary>
    public ExclusionMatcher(string excludedFolders)
    {
        _excluded = (excludedFolders ?? string.Empty)
            .Split(',')
            .Select(NormalizeRelativePath)
            .Where(entry => entry.Length > 0)
            .ToList();
    }

    /// <summary>
    /// True for an excluded folder and everything below it, ignoring case: with "data" excluded,
    /// "Data" and "data/x.txt" are excluded but "database/x.txt" is not.
    /// </summary>
    public bool IsExcluded(string relativePath)
    {
        string path = NormalizeRelativePath(relativePath);
        return _excluded.Any(entry =>
            path.Equals(entry, StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(entry + "/", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Turns '\' into '/' and drops blanks and slashes at both ends, so "\a\b.txt" gives "a/b.txt".
    /// </summary>
    public static string NormalizeRelativePath(string relativePath) =>
        (relativePath ?? string.Empty).Trim().Replace('\\', '/').Trim('/');
}
