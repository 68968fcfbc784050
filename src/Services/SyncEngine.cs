/*
 * Compares the file lists of two endpoints and copies, updates or deletes files so they match,
 * reporting progress and counting outcomes in a SyncResult. RunSyncAsync runs on a pool thread. It
 * checks both paths, creates and connects both endpoints, lists both sides, and hands the two maps
 * to the one-way or two-way routine chosen by Mode. Every copy goes through TransferFile, which
 * picks a local or FTP route by endpoint type. Two-way mode saves a JSON map of relative path to
 * FileMetadata and reads it on the next run to tell new files from deleted ones.
 */
using System.Security.Cryptography;
using System.Text.Json;
using EasySyncFiles.Models;

namespace EasySyncFiles.Services;

public sealed class SyncEngine
{
    /// <summary>
    /// The memory file location is built from both paths after NormalizeKey, so C:\Data\ and
    /// c:\data give the same file. Order matters: swapping Directory1 and Directory2 gives a
    /// different hash and therefore a separate memory. The name uses the first 12 hex characters of
    /// the SHA-256 of the UTF-8 joined key, lowercased, and the file sits in the application's base
    /// directory.
    /// </summary>
    public static string GetMemoryFilePath(string dir1, string dir2)
    {
        string combined = NormalizeKey(dir1) + "|" + NormalizeKey(dir2);
        string hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(combined))).Substring(0, 12).ToLowerInvariant();
        return Path.Combine(AppContext.BaseDirectory, "sync_memory_" + hash + ".json");
    }

    /// <summary>
    /// Blank paths return false before any hashing is done.
    /// </summary>
    public static bool HasBidirectionalMemory(string dir1, string dir2)
    {
        if (string.IsNullOrWhiteSpace(dir1) || string.IsNullOrWhiteSpace(dir2)) return false;
        return File.Exists(GetMemoryFilePath(dir1, dir2));
    }

    /// <summary>
    /// Trims whitespace, strips trailing slashes or backslashes and lowercases, so comparisons and
    /// hashes ignore case and a trailing separator. Other differences, such as mixed separators or
    /// relative forms, still count as different paths.
    /// </summary>
    private static string NormalizeKey(string path) => path.Trim().TrimEnd('\\', '/').ToLowerInvariant();

    /// <summary>
    /// The token also goes to Task.Run, so a token already cancelled before the task starts gives a
    /// cancelled task without running the sync. Validation exceptions surface when the task is
    /// awaited.
    /// </summary>
    public Task<SyncResult> RunSyncAsync(AppSettings settings, IProgress<SyncProgressInfo> progress, Action<string> log, CancellationToken token)
        => Task.Run(() => RunSyncInternal(settings, progress, log, token), token);

    private SyncResult RunSyncInternal(AppSettings settings, IProgress<SyncProgressInfo> progress, Action<string> log, CancellationToken token)
    {
        var result = new SyncResult();

        // Fails before any endpoint is created or connected.
        if (string.IsNullOrWhiteSpace(settings.Directory1) || string.IsNullOrWhiteSpace(settings.Directory2))
        {
            throw new InvalidOperationException("Please specify both Directory #1 and Directory #2.");
        }

        // Equality is tested on normalized keys, so paths that differ only in case or a trailing
        // separator are still rejected.
        if (NormalizeKey(settings.Directory1) == NormalizeKey(settings.Directory2))
        {
            throw new InvalidOperationException("Directory #1 and Directory #2 cannot be the same path.");
        }

        // One matcher built from the ExcludedFolders text serves both listings, so both sides skip
        // the same folders.
        var exclusions = new ExclusionMatcher(settings.ExcludedFolders);

        // The endpoints are created inside this scope so they are disposed
        // (and their connections released) once the sync finishes.
        using ISyncEndpoint ep1 = EndpointFactory.Create(settings.Directory1, settings.FtpUser, settings.FtpPassword);
        using ISyncEndpoint ep2 = EndpointFactory.Create(settings.Directory2, settings.FtpUser, settings.FtpPassword);

        progress.Report(new SyncProgressInfo { CurrentAction = "Connecting to directories...", OverallPercent = 0 });
        // Both endpoints connect before either is scanned, so a failure to reach the second one
        // throws before any listing or copying happens.
        ep1.Connect(log);
        ep2.Connect(log);
        token.ThrowIfCancellationRequested();

        progress.Report(new SyncProgressInfo { CurrentAction = "Scanning Directory #1...", OverallPercent = 0 });
        log($"Scanning Directory #1: {ep1.DisplayName}");
        // listingOk reports whether the listing finished cleanly. The one-way modes ignore it.
        // Two-way mode turns off deletions when either flag is false, because an incomplete
        // listing would make files that are present look deleted.
        Dictionary<string, FileMetadata> map1 = ep1.ListFiles(exclusions, log, token, out bool list1Ok);
        log($"   → {map1.Count} file(s) found in Directory #1.");

        progress.Report(new SyncProgressInfo { CurrentAction = "Scanning Directory #2...", OverallPercent = 0 });
        log($"Scanning Directory #2: {ep2.DisplayName}");
        Dictionary<string, FileMetadata> map2 = ep2.ListFiles(exclusions, log, token, out bool list2Ok);
        log($"   → {map2.Count} file(s) found in Directory #2.");

        // Timestamps within this many seconds count as equal: 60 when either side is FTP, 2 when
        // both are local. Example: a source 30 s newer than the destination is skipped when FTP is
        // involved but updated between two local folders.
        double dateToleranceSeconds = (ep1.IsFtp || ep2.IsFtp) ? 60.0 : 2.0;

        // A Mode value outside these three cases matches nothing, and an empty result is returned.
        switch (settings.Mode)
        {
            case SyncMode.Dir1ToDir2:
                SyncOneWay(ep1, map1, ep2, map2, "#1 → #2", settings, dateToleranceSeconds, progress, log, result, token);
                break;
            case SyncMode.Dir2ToDir1:
                SyncOneWay(ep2, map2, ep1, map1, "#2 → #1", settings, dateToleranceSeconds, progress, log, result, token);
                break;
            case SyncMode.Bidirectional:
                SyncBidirectional(ep1, map1, list1Ok, ep2, map2, list2Ok, settings, dateToleranceSeconds, progress, log, result, token);
                break;
        }

        // Catches a cancellation that arrived after the routine's last check, so the result is
        // still flagged.
        if (token.IsCancellationRequested)
        {
            result.Cancelled = true;
        }

        return result;
    }

    /// <summary>
    /// Copies from source to destination and never deletes anything. For each source path: if the
    /// destination lacks it, the file is copied. Otherwise AlwaysOverwrite takes precedence over
    /// OnlyOverwriteNewer. OnlyOverwriteNewer copies only when the source is newer by more than the
    /// tolerance. With neither set, an existing file is skipped. A failure on one file is counted
    /// and logged and the loop goes on; cancellation stops the run at once.
    /// </summary>
    private void SyncOneWay(
        ISyncEndpoint source,
        Dictionary<string, FileMetadata> sourceMap,
        ISyncEndpoint dest,
        Dictionary<string, FileMetadata> destMap,
        string directionLabel,
        AppSettings settings,
        double dateToleranceSeconds,
        IProgress<SyncProgressInfo> progress,
        Action<string> log,
        SyncResult result,
        CancellationToken token)
    {
        log($"Starting one-way sync ({directionLabel}). Extra files in destination will be kept.");

        int total = sourceMap.Count;
        int processed = 0;

        foreach ((string relativePath, FileMetadata sourceMeta) in sourceMap)
        {
            if (token.IsCancellationRequested)
            {
                result.Cancelled = true;
                log("⚠ Sync cancelled by user.");
                return;
            }

            processed++;
            // The file being handled counts as done: file 3 of 8 gives 37.5. The zero guard only
            // covers an empty map, in which case the loop never runs.
            double overallPct = total > 0 ? (processed * 100.0) / total : 100.0;

            try
            {
                if (!destMap.TryGetValue(relativePath, out FileMetadata? destMeta))
                {
                    TransferFile(source, dest, relativePath, sourceMeta, "Copying (" + directionLabel + "): " + relativePath, processed, total, overallPct, progress, log, token);
                    result.Copied++;
                    log("[COPIED " + directionLabel + "] " + relativePath);
                }
                else if (settings.AlwaysOverwrite)
                {
                    TransferFile(source, dest, relativePath, sourceMeta, "Overwriting (" + directionLabel + "): " + relativePath, processed, total, overallPct, progress, log, token);
                    result.Updated++;
                    log("[OVERWRITTEN " + directionLabel + "] " + relativePath);
                }
                else if (settings.OnlyOverwriteNewer)
                {
                    // The difference is signed, so only a source newer than the destination can
                    // trigger an update; a newer destination file is left alone. With a tolerance
                    // of 2, a delta of 1.5 s is skipped and 3 s is updated.
                    double delta = (sourceMeta.FechaUtc - destMeta.FechaUtc).TotalSeconds;
                    if (delta > dateToleranceSeconds)
                    {
                        TransferFile(source, dest, relativePath, sourceMeta, "Updating newer (" + directionLabel + "): " + relativePath, processed, total, overallPct, progress, log, token);
                        result.Updated++;
                        log("[UPDATED " + directionLabel + "] " + relativePath);
                    }
                    else
                    {
                        result.Skipped++;
                        ReportStep(progress, processed, total, overallPct, "Skipped (up to date): " + relativePath);
                    }
                }
                else
                {
                    result.Skipped++;
                    ReportStep(progress, processed, total, overallPct, "Skipped (already exists): " + relativePath);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation thrown from inside a transfer ends the whole run, not just this
                // file, unlike other exceptions.
                result.Cancelled = true;
                log("⚠ Sync cancelled by user.");
                return;
            }
            catch (Exception ex)
            {
                result.Errors++;
                log("ERROR on " + relativePath + ": " + GetErrorDetails(ex));
            }
        }

        // The final report sets both bars to 100 whether or not any file needed work.
        progress.Report(new SyncProgressInfo
        {
            ProcessedFiles = total,
            TotalFiles = total,
            OverallPercent = 100,
            CurrentAction = "Synchronization completed.",
            FilePercent = 100
        });
    }

    /// <summary>
    /// Two-way sync in two branches. With no readable memory file it runs an initial merge that
    /// never deletes. With a memory file, a path that was known before but is now missing on one
    /// side is treated as deleted there and removed from the other side. Both branches end by
    /// writing the memory for the next run, but a cancellation returns before that write and leaves
    /// the old memory untouched.
    /// </summary>
    private void SyncBidirectional(
        ISyncEndpoint ep1,
        Dictionary<string, FileMetadata> map1,
        bool list1Ok,
        ISyncEndpoint ep2,
        Dictionary<string, FileMetadata> map2,
        bool list2Ok,
        AppSettings settings,
        double dateToleranceSeconds,
        IProgress<SyncProgressInfo> progress,
        Action<string> log,
        SyncResult result,
        CancellationToken token)
    {
        string memoryPath = GetMemoryFilePath(settings.Directory1, settings.Directory2);
        // A missing file means a first run; a file that cannot be read or parsed is treated the
        // same way below.
        bool isFirstRun = !File.Exists(memoryPath);
        Dictionary<string, FileMetadata> previousState = new(StringComparer.OrdinalIgnoreCase);

        if (!isFirstRun)
        {
            try
            {
                string json = File.ReadAllText(memoryPath);
                // A file containing only null deserializes to null. That leaves previousState
                // empty while isFirstRun stays false, so the incremental branch runs with no
                // remembered paths and so deletes nothing.
                var deserialized = JsonSerializer.Deserialize<Dictionary<string, FileMetadata>>(json);
                if (deserialized != null)
                {
                    previousState = new Dictionary<string, FileMetadata>(deserialized, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch
            {
                // Corrupt memory file needs to be treated as first sync
                isFirstRun = true;
            }
        }

        // Phase 1 walks map1. It copies files missing from #2 and, for paths on both sides, copies
        // whichever side wins. Phase 2 copies files that exist only in #2. After each copy the
        // receiving map is updated with the copied side's values, and map1's paths that #2 also
        // holds are what gets saved as the memory.
        if (isFirstRun)
        {
            log("Initial bidirectional sync (#1 <> #2): equalizing both directories (Phase 1: #1 → #2, Phase 2: #2 → #1)...");

            // Phase 1: Equalize #1 → #2
            var allPaths = new HashSet<string>(map1.Keys, StringComparer.OrdinalIgnoreCase);
            allPaths.UnionWith(map2.Keys);
            // The progress total is the union of both sides. Phase 1 counts every path in #1, and
            // phase 2 counts only paths missing from #1, so each distinct path is counted once.
            int total = allPaths.Count;
            int processed = 0;

            foreach ((string relativePath, FileMetadata meta1) in map1.ToList())
            {
                if (token.IsCancellationRequested) { result.Cancelled = true; log("⚠ Sync cancelled."); return; }
                processed++;
                double overallPct = total > 0 ? (processed * 100.0) / total : 100.0;
                try
                {
                    if (!map2.TryGetValue(relativePath, out FileMetadata? meta2))
                    {
                        TransferFile(ep1, ep2, relativePath, meta1, "Initial (#1 → #2): " + relativePath, processed, total, overallPct, progress, log, token);
                        // Records the copied file under #2 with #1's values, so map2 matches what
                        // #2 now holds.
                        map2[relativePath] = new FileMetadata(meta1.FechaUtc, meta1.Tamano);
                        result.Copied++;
                        log("[INITIAL #1 → #2] " + relativePath);
                    }
                    else
                    {
                        // No memory exists yet to say which side changed, so the rules are: #1
                        // wins when it is newer by more than the tolerance, or when Tamano differs
                        // and #1 is not older. #2 wins when it is newer by more than the
                        // tolerance, or when Tamano differs and #2 is strictly newer. Example:
                        // equal FechaUtc with different Tamano copies #1 → #2; the same Tamano
                        // with times 1 s apart under a 2 s tolerance is left alone.
                        bool sizeDiff = meta1.Tamano != meta2.Tamano;
                        bool timeDiff = (meta1.FechaUtc - meta2.FechaUtc).TotalSeconds > dateToleranceSeconds;

                        if (timeDiff || (sizeDiff && meta1.FechaUtc >= meta2.FechaUtc))
                        {
                            TransferFile(ep1, ep2, relativePath, meta1, "Initial update (#1 → #2): " + relativePath, processed, total, overallPct, progress, log, token);
                            map2[relativePath] = new FileMetadata(meta1.FechaUtc, meta1.Tamano);
                            result.Updated++;
                            log("[INITIAL UPDATED #1 → #2] " + relativePath);
                        }
                        else if ((meta2.FechaUtc - meta1.FechaUtc).TotalSeconds > dateToleranceSeconds || (sizeDiff && meta2.FechaUtc > meta1.FechaUtc))
                        {
                            TransferFile(ep2, ep1, relativePath, meta2, "Initial update (#2 → #1): " + relativePath, processed, total, overallPct, progress, log, token);
                            // map1 takes #2's values so the saved memory matches the copy that was
                            // just made.
                            map1[relativePath] = new FileMetadata(meta2.FechaUtc, meta2.Tamano);
                            result.Updated++;
                            log("[INITIAL UPDATED #2 → #1] " + relativePath);
                        }
                        else
                        {
                            result.Skipped++;
                            ReportStep(progress, processed, total, overallPct, "Already synced: " + relativePath);
                        }
                    }
                }
                catch (OperationCanceledException) { result.Cancelled = true; log("⚠ Sync cancelled."); return; }
                catch (Exception ex) { result.Errors++; log("ERROR on " + relativePath + ": " + GetErrorDetails(ex)); }
            }

            // Phase 2: Equalize #2 → #1 (files only in #2)
            foreach ((string relativePath, FileMetadata meta2) in map2.ToList())
            {
                // Only paths still absent from map1 are copied; paths present on both sides were
                // settled in phase 1.
                if (!map1.ContainsKey(relativePath))
                {
                    if (token.IsCancellationRequested) { result.Cancelled = true; log("⚠ Sync cancelled."); return; }
                    processed++;
                    double overallPct = total > 0 ? (processed * 100.0) / total : 100.0;
                    try
                    {
                        TransferFile(ep2, ep1, relativePath, meta2, "Initial (#2 → #1): " + relativePath, processed, total, overallPct, progress, log, token);
                        map1[relativePath] = new FileMetadata(meta2.FechaUtc, meta2.Tamano);
                        result.Copied++;
                        log("[INITIAL #2 → #1] " + relativePath);
                    }
                    catch (OperationCanceledException) { result.Cancelled = true; log("⚠ Sync cancelled."); return; }
                    catch (Exception ex) { result.Errors++; log("ERROR on " + relativePath + ": " + GetErrorDetails(ex)); }
                }
            }

            // Saves the paths of map1, which now also holds those copied in from #2, that #2 holds
            // too. A copy that failed in either phase leaves no entry, so it counts as new next run.
            SaveMemorySnapshot(memoryPath, map1.Where(e => map2.ContainsKey(e.Key)).ToDictionary(e => e.Key, e => e.Value), log);
        }
        else
        {
            log("Incremental bidirectional sync (#1 <> #2): checking new, modified, and deleted files...");

            // The loop covers every path seen on either side or in memory. A path gone from both
            // sides is still visited, matches no case below, and is left out of the new snapshot,
            // so the memory forgets it.
            var allPaths = new HashSet<string>(map1.Keys, StringComparer.OrdinalIgnoreCase);
            allPaths.UnionWith(map2.Keys);
            allPaths.UnionWith(previousState.Keys);

            int total = allPaths.Count;
            int processed = 0;
            // Starts empty. A path ends up in it only when a case below records it, so deleted
            // paths drop out of the memory.
            var newSnapshot = new Dictionary<string, FileMetadata>(StringComparer.OrdinalIgnoreCase);

            // Deletions stay off when either listing was incomplete. They also stay off when the
            // memory tracks more than 10 paths and either side now lists fewer than half of them.
            // Example: memory 100, #1 lists 40 and #2 lists 95; since 40 < 50, deletions are
            // disabled. With 10 or fewer remembered paths, only the listing check applies.
            bool safeDeletions = true;
            if (!list1Ok || !list2Ok)
            {
                safeDeletions = false;
                log("⚠ Deletions disabled for this cycle: directory listing did not complete cleanly.");
            }
            else if (previousState.Count > 10)
            {
                if (map1.Count < previousState.Count * 0.5 || map2.Count < previousState.Count * 0.5)
                {
                    safeDeletions = false;
                    log($"⚠ Deletions disabled for safety: unexpected file count drop (#1={map1.Count}, #2={map2.Count}, memory={previousState.Count}).");
                }
            }

            foreach (string relativePath in allPaths)
            {
                if (token.IsCancellationRequested)
                {
                    result.Cancelled = true;
                    log("⚠ Sync cancelled.");
                    return;
                }

                processed++;
                double overallPct = total > 0 ? (processed * 100.0) / total : 100.0;

                bool existsIn1 = map1.TryGetValue(relativePath, out FileMetadata? meta1);
                bool existsIn2 = map2.TryGetValue(relativePath, out FileMetadata? meta2);
                bool existedBefore = previousState.TryGetValue(relativePath, out FileMetadata? prevMeta);

                try
                {
                    // Case A: In previous memory and exists in Dir2 but missing in Dir1 -> Deleted from Dir1 (Propagate deletion to Dir2)
                    if (existedBefore && existsIn2 && !existsIn1)
                    {
                        if (safeDeletions)
                        {
                            // After a successful delete the path is not written to newSnapshot, so
                            // the memory forgets it. The log text depends only on IsFtp.
                            ep2.DeleteFile(relativePath, log);
                            result.Deleted++;
                            log(ep2.IsFtp ? "[DELETED IN #2 (FTP)] " + relativePath : "[DELETED IN #2 → _Trash] " + relativePath);
                        }
                        else
                        {
                            // Keeping the remembered entry means the same path is seen as deleted
                            // again next run, so the deletion is retried once the checks pass.
                            newSnapshot[relativePath] = prevMeta!;
                            log("[DELETION SKIPPED FOR SAFETY IN #2] " + relativePath);
                        }
                    }
                    // Case B: In previous memory and exists in Dir1 but missing in Dir2 -> Deleted from Dir2 (Propagate deletion to Dir1)
                    else if (existedBefore && existsIn1 && !existsIn2)
                    {
                        if (safeDeletions)
                        {
                            ep1.DeleteFile(relativePath, log);
                            result.Deleted++;
                            log(ep1.IsFtp ? "[DELETED IN #1 (FTP)] " + relativePath : "[DELETED IN #1 → _Trash] " + relativePath);
                        }
                        else
                        {
                            newSnapshot[relativePath] = prevMeta!;
                            log("[DELETION SKIPPED FOR SAFETY IN #1] " + relativePath);
                        }
                    }
                    // Case C: New file only in Dir1 (not in previous memory) -> Copy to Dir2
                    else if (existsIn1 && !existsIn2)
                    {
                        TransferFile(ep1, ep2, relativePath, meta1!, "Copying new (#1 → #2): " + relativePath, processed, total, overallPct, progress, log, token);
                        newSnapshot[relativePath] = meta1!;
                        result.Copied++;
                        log("[NEW #1 → #2] " + relativePath);
                    }
                    // Case D: New file only in Dir2 (not in previous memory) -> Copy to Dir1
                    else if (existsIn2 && !existsIn1)
                    {
                        TransferFile(ep2, ep1, relativePath, meta2!, "Copying new (#2 → #1): " + relativePath, processed, total, overallPct, progress, log, token);
                        newSnapshot[relativePath] = meta2!;
                        result.Copied++;
                        log("[NEW #2 → #1] " + relativePath);
                    }
                    // Case E: Exists in both -> Compare modification dates and sizes
                    else if (existsIn1 && existsIn2)
                    {
                        // A different Tamano, or FechaUtc values more than the tolerance apart in
                        // either direction, triggers a copy from the side with the later FechaUtc;
                        // a tie goes #1 → #2. The memory plays no part here, so if both sides were
                        // edited, only the later edit survives. Example: FTP tolerance 60 and #2
                        // is 90 s newer, so #2 → #1.
                        bool sizeDiff = meta1!.Tamano != meta2!.Tamano;
                        bool timeDiff = Math.Abs((meta1.FechaUtc - meta2.FechaUtc).TotalSeconds) > dateToleranceSeconds;

                        if (sizeDiff || timeDiff)
                        {
                            if (meta1.FechaUtc >= meta2.FechaUtc)
                            {
                                TransferFile(ep1, ep2, relativePath, meta1, "Updating (#1 → #2): " + relativePath, processed, total, overallPct, progress, log, token);
                                newSnapshot[relativePath] = meta1;
                                result.Updated++;
                                log("[UPDATED #1 → #2] " + relativePath);
                            }
                            else
                            {
                                TransferFile(ep2, ep1, relativePath, meta2, "Updating (#2 → #1): " + relativePath, processed, total, overallPct, progress, log, token);
                                newSnapshot[relativePath] = meta2;
                                result.Updated++;
                                log("[UPDATED #2 → #1] " + relativePath);
                            }
                        }
                        else
                        {
                            newSnapshot[relativePath] = meta1; // no copy needed
                            result.Skipped++;
                            ReportStep(progress, processed, total, overallPct, "Unchanged: " + relativePath);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    result.Cancelled = true;
                    log("⚠ Sync cancelled.");
                    return;
                }
                catch (Exception ex)
                {
                    // A failed step keeps the remembered entry if there was one, so a failed
                    // deletion or update is tried again next run. A new file that failed to copy
                    // gets no entry and is treated as new again.
                    result.Errors++;
                    if (existedBefore)
                    {
                        newSnapshot[relativePath] = prevMeta!;
                    }
                    log("ERROR on " + relativePath + ": " + GetErrorDetails(ex));
                }
            }

            // Written only when the loop ran to the end; a failed save is only logged.
            SaveMemorySnapshot(memoryPath, newSnapshot, log);
        }

        // This last report says 1 of 1 files whatever number was processed, which moves both bars
        // to 100.
        progress.Report(new SyncProgressInfo
        {
            ProcessedFiles = 1,
            TotalFiles = 1,
            OverallPercent = 100,
            CurrentAction = "Bidirectional synchronization completed.",
            FilePercent = 100
        });
    }

    /// <summary>
    /// Picks one of four copy routes from the concrete types of the two endpoints and passes the
    /// source FechaUtc to each copy call. Progress from those calls is wrapped in SyncProgressInfo
    /// with the same file counts and overall percent. Any other pair of types matches no branch and
    /// returns without copying. The token reaches only the local-to-local copy; on the FTP-to-FTP
    /// route it is checked between the download and the upload.
    /// </summary>
    private static void TransferFile(
        ISyncEndpoint source,
        ISyncEndpoint dest,
        string relativePath,
        FileMetadata sourceMeta,
        string actionText,
        int processed,
        int total,
        double overallPct,
        IProgress<SyncProgressInfo> progress,
        Action<string> log,
        CancellationToken token)
    {
        void report(double filePct, double mbps)
            => progress.Report(new SyncProgressInfo
            {
                ProcessedFiles = processed,
                TotalFiles = total,
                OverallPercent = overallPct,
                CurrentAction = actionText,
                FilePercent = filePct,
                SpeedMBps = mbps
            });

        // Report 0% once so the file is shown as soon as its transfer starts.
        report(0, 0);

        // === #1 local → #2 local ===
        if (source is LocalEndpoint ls && dest is LocalEndpoint ld)
        {
            ld.CopyFileToLocal(
                ls.GetFullPath(relativePath),
                relativePath,
                sourceMeta.FechaUtc,
                (pct, sp) => report(pct, sp),
                token);
            return;
        }

        // === #1 local → #2 FTP (upload, only bytes up) ===
        if (source is LocalEndpoint ls2 && dest is FtpEndpoint fd)
        {
            fd.UploadFromLocal(
                ls2.GetFullPath(relativePath),
                relativePath,
                sourceMeta.FechaUtc,
                (pct, sp) => report(pct, sp),
                log);
            return;
        }

        // === #1 FTP → #2 local (download, only bytes down) ===
        if (source is FtpEndpoint fs && dest is LocalEndpoint ld2)
        {
            fs.DownloadToLocal(
                relativePath,
                ld2.GetFullPath(relativePath),
                sourceMeta.FechaUtc,
                (pct, sp) => report(pct, sp),
                log);
            return;
        }

        // === #1 FTP → #2 FTP (through a temporary local file) ===
        if (source is FtpEndpoint fs2 && dest is FtpEndpoint fd2)
        {
            // A new GUID in the name keeps two transfers from sharing a temp file.
            string temp = Path.Combine(Path.GetTempPath(), $"easysync_{Guid.NewGuid():N}.tmp");
            try
            {
                // The download fills the first half of the file bar, the upload the second half.
                fs2.DownloadToLocal(
                    relativePath,
                    temp,
                    sourceMeta.FechaUtc,
                    (pct, sp) => report(pct * 0.5, sp),
                    log);

                // A cancel after the download skips the upload, and the finally block still
                // removes the temp file.
                token.ThrowIfCancellationRequested();

                fd2.UploadFromLocal(
                    temp,
                    relativePath,
                    sourceMeta.FechaUtc,
                    (pct, sp) => report(50 + pct * 0.5, sp),
                    log);
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the outcome of the transfer
                // itself.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }
    }

    /// <summary>
    /// Used for files that need no transfer. FilePercent 100 shows the file as done, and SpeedMBps
    /// stays 0.
    /// </summary>
    private static void ReportStep(IProgress<SyncProgressInfo> progress, int processed, int total, double overallPct, string action)
    {
        progress.Report(new SyncProgressInfo
        {
            ProcessedFiles = processed,
            TotalFiles = total,
            OverallPercent = overallPct,
            CurrentAction = action,
            FilePercent = 100
        });
    }

    /// <summary>
    /// Overwrites the memory file with the whole map as JSON. Failures are logged, not thrown, so
    /// the sync result stands. The next run then reads the older file, or runs as a first run if no
    /// file exists or it cannot be parsed.
    /// </summary>
    private static void SaveMemorySnapshot(string memoryPath, Dictionary<string, FileMetadata> snapshot, Action<string> log)
    {
        try
        {
            string json = JsonSerializer.Serialize(snapshot);
            File.WriteAllText(memoryPath, json);
            log($"Sync memory updated ({snapshot.Count} file(s) tracked).");
        }
        catch (Exception ex)
        {
            log("⚠ Could not save sync memory: " + ex.Message);
        }
    }

    // Flatten the whole exception chain into one readable line so the real cause of
    // a failed step (e.g. an FTP 550) is visible instead of just the wrapper message.
    private static string GetErrorDetails(Exception ex)
    {
        var parts = new List<string>();
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            parts.Add($"[{e.GetType().Name}] {e.Message}");
        }
        // Example: an IOException wrapping another exception gives "[IOException] outer message →
        // [InnerType] inner message".
        return string.Join(" → ", parts);
    }
}
