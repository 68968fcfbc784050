/*
 * Plain data types shared by the engine and its callers: the sync direction, the per-file metadata
 * used in listings and in the two-way memory, the user settings, progress reports and run totals.
 */
namespace EasySyncFiles.Models;

public enum SyncMode
{
    Dir1ToDir2 = 1,
    Dir2ToDir1 = 2,
    Bidirectional = 3
}

/// <summary>
/// The parameterless constructor and public setters let JsonSerializer rebuild entries from the
/// memory file. The engine compares FechaUtc within a tolerance and Tamano for exact equality.
/// </summary>
public class FileMetadata
{
    public DateTime FechaUtc { get; set; }
    public long Tamano { get; set; }

    public FileMetadata() { }

    public FileMetadata(DateTime fechaUtc, long tamano)
    {
        FechaUtc = fechaUtc;
        Tamano = tamano;
    }
}

public class AppSettings
{
    public string Directory1 { get; set; } = string.Empty;
    public string Directory2 { get; set; } = string.Empty;
    /// <summary>
    /// By default a new settings object syncs #1 → #2 and updates only newer files.
    /// AlwaysOverwrite, when set, takes precedence over OnlyOverwriteNewer.
    /// </summary>
    public SyncMode Mode { get; set; } = SyncMode.Dir1ToDir2;
    public bool AlwaysOverwrite { get; set; }
    public bool OnlyOverwriteNewer { get; set; } = true;
    public string ExcludedFolders { get; set; } = string.Empty;
    public string FtpUser { get; set; } = "anonymous";
    public string FtpPassword { get; set; } = string.Empty;
    public int AutoSyncMinutes { get; set; } = 10;
    public bool AutoSyncEnabled { get; set; }
    public bool StartWithWindows { get; set; }
    public bool StartMinimized { get; set; }
}

public class SyncProgressInfo
{
    public int ProcessedFiles { get; set; }
    public int TotalFiles { get; set; }
    public double OverallPercent { get; set; }
    public string CurrentAction { get; set; } = string.Empty;
    public double FilePercent { get; set; }
    /// <summary>Transfer speed of the current file in MB/s.</summary>
    public double SpeedMBps { get; set; }
}

public class SyncResult
{
    public int Copied { get; set; }
    public int Updated { get; set; }
    public int Deleted { get; set; }
    public int Skipped { get; set; }
    public int Errors { get; set; }
    /// <summary>
    /// Set when a run stops early; the counts reached up to that point are kept.
    /// </summary>
    public bool Cancelled { get; set; }
}
