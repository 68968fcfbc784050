/*
 * Connects to a remote file server over FTP and lets the sync code list, upload, download and
 * delete files under one base folder. The constructor reads the host, port, credentials and base
 * path from the address, and Connect must run before any other member, because every call goes
 * through the Client property. ListFiles walks the tree depth-first and keys files by relative
 * path. Transfers and deletes go through ExecuteWithRetries, and timestamps are copied after a
 * transfer so later listings can be compared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using EasySyncFiles.Models;
using FluentFTP;

namespace EasySyncFiles.Services;

public sealed class FtpEndpoint : ISyncEndpoint, IDisposable
{
    private readonly string _host;
    private readonly int _port;
    private readonly string _user;
    private readonly string _password;
    private readonly string _basePath; 
    private FtpClient _client;

    public string DisplayName { get; }
    public string NormalizedRoot => $"ftp://{_host.ToLowerInvariant()}:{_port}{_basePath.ToLowerInvariant()}";
    public bool IsFtp => true;

    public FtpEndpoint(string ftpUrl, string defaultUser, string defaultPassword)
    {
        DisplayName = ftpUrl;
        Uri uri = new Uri(ftpUrl);
        _host = uri.Host;
        // If the address has no usable port (Uri reports -1), 21 is used.
        _port = uri.Port > 0 ? uri.Port : 21;

        // Extract credentials from FTP URL if present
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            // Splits only at the first colon, so "bob:pa:ss" gives user "bob" and password
            // "pa:ss".
            string[] userInfoSplit = uri.UserInfo.Split(new[] { ':' }, 2);
            _user = Uri.UnescapeDataString(userInfoSplit[0]);
            _password = userInfoSplit.Length > 1 ? Uri.UnescapeDataString(userInfoSplit[1]) : string.Empty;
        }
        else
        {
            _user = string.IsNullOrWhiteSpace(defaultUser) ? "anonymous" : defaultUser.Trim();
            _password = defaultPassword ?? string.Empty;
        }

        // Drops trailing slashes, so "/data/" becomes "/data", while an empty path or "/" becomes
        // "/".
        string normalizedPath = Uri.UnescapeDataString(uri.AbsolutePath).TrimEnd('/');
        _basePath = string.IsNullOrEmpty(normalizedPath) ? "/" : normalizedPath;
    }

    public void Connect(Action<string> log)
    {
        _client = new FtpClient(_host, _user, _password, _port);
        
        // Server timestamps are handled as UTC, which matches the UTC times read in ListFiles and
        // written in UploadFromLocal.
        _client.Config.TimeConversion = FtpDate.UTC;
        _client.Config.SanitizeTraversal = false;
        _client.Config.SanitizeControlChars = false;
        _client.Config.SanitizeUrlEncoding = false;
        
        _client.Connect();
        log($"Connected successfully to FTP server ({_host}:{_port}).");
    }

    /// <summary>
    /// Every other member goes through this property, so calling them before Connect throws instead
    /// of hitting a null client.
    /// </summary>
    private FtpClient Client => _client ?? throw new InvalidOperationException("FTP client is not connected.");

    public string GetRemotePath(string relativePath)
    {
        string safeRel = ExclusionMatcher.NormalizeRelativePath(relativePath);
        // With base "/" this gives "/a/b.txt"; with base "/data" it gives "/data/a/b.txt".
        if (_basePath == "/") return "/" + safeRel;
        return _basePath + "/" + safeRel;
    }

    public Dictionary<string, FileMetadata> ListFiles(ExclusionMatcher exclusions, Action<string> log, CancellationToken token, out bool listingOk)
    {
        var result = new Dictionary<string, FileMetadata>(StringComparer.OrdinalIgnoreCase);
        
        int successfulLists = 0;
        int failedLists = 0;

        // An explicit stack gives a depth-first walk, and each entry pairs the server path with
        // the relative path used as the key.
        var stack = new Stack<(string remoteDir, string relativeDir)>();
        stack.Push((_basePath, string.Empty));

        while (stack.Count > 0)
        {
            token.ThrowIfCancellationRequested();

            var (remoteDir, relativeDir) = stack.Pop();

            FtpListItem[] items;
            try
            {
                items = Client.GetListing(remoteDir);
                // GetListing returns an empty listing when the server answers 550, which may be a
                // refusal, so that reply is raised for the check below.
                if (Client.LastReply.Code == "550") throw new FluentFTP.Exceptions.FtpCommandException(Client.LastReply);
                successfulLists++;
            }
            catch (Exception ex)
            {
                string msg = ex.Message.ToLowerInvariant();
                // Errors that read as "not found" count as successes, so a missing folder gives an
                // empty listing rather than a failed one. A 550 alone may be a refusal and fails.
                if (msg.Contains("not found") || msg.Contains("no such") || msg.Contains("does not exist"))
                {
                    successfulLists++;
                }
                else
                {
                    failedLists++;
                    log($"⚠ Could not list {remoteDir} on FTP: {ex.Message}");
                }
                continue;
            }

            foreach (var item in items)
            {
                token.ThrowIfCancellationRequested();
                if (!IsPlainEntryName(item.Name)) continue;

                string itemRelativePath = string.IsNullOrEmpty(relativeDir) ? item.Name : relativeDir + "/" + item.Name;

                // Folders are checked here too, so an excluded folder is never pushed and nothing
                // below it is listed.
                if (exclusions.IsExcluded(itemRelativePath))
                    continue;

                if (item.Type == FtpObjectType.Directory)
                {
                    string nextRemoteDir = remoteDir == "/" ? "/" + item.Name : remoteDir + "/" + item.Name;
                    stack.Push((nextRemoteDir, itemRelativePath));
                }
                else if (item.Type == FtpObjectType.File)
                {
                    result[itemRelativePath] = new FileMetadata(item.Modified, item.Size);
                }
            }
        }

        // True only if at least one listing worked and none failed, so callers can tell an empty
        // tree from a broken listing.
        listingOk = (successfulLists > 0) && (failedLists == 0);
        return result;
    }

    public void UploadFromLocal(string localFilePath, string relativePath, DateTime sourceModifiedUtc, Action<double, double> onFileProgress, Action<string> log)
    {
        string remotePath = GetRemotePath(relativePath);
        
        Action<FtpProgress> progressCallback = p => 
        {
            // Turns bytes per second into MiB/s, so 2,097,152 B/s gives 2.0.
            double mbps = p.TransferSpeed / 1_048_576.0;
            onFileProgress(Math.Clamp(p.Progress, 0, 100), mbps);
        };

        ExecuteWithRetries(() => 
        {
            // The fourth argument creates any missing remote folders, and an existing remote file
            // is overwritten.
            Client.UploadFile(localFilePath, remotePath, FtpRemoteExists.Overwrite, true, FtpVerify.None, progressCallback);
        }, log);

        try
        {
            // Runs only after a successful upload, since ExecuteWithRetries rethrows on the last
            // failure; the remote time then matches the source time.
            Client.SetModifiedTime(remotePath, sourceModifiedUtc);
        }
        catch { }
    }

    public void DownloadToLocal(string relativePath, string localDestPath, DateTime sourceModifiedUtc, Action<double, double> onFileProgress, Action<string> log)
    {
        string directory = Path.GetDirectoryName(localDestPath);
        // The parent folder is created first, so that the download can write into a new subfolder.
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        string remotePath = GetRemotePath(relativePath);

        Action<FtpProgress> progressCallback = p => 
        {
            double mbps = p.TransferSpeed / 1_048_576.0;
            onFileProgress(Math.Clamp(p.Progress, 0, 100), mbps);
        };

        ExecuteWithRetries(() => 
        {
            Client.DownloadFile(localDestPath, remotePath, FtpLocalExists.Overwrite, FtpVerify.None, progressCallback);
        }, log);

        if (File.Exists(localDestPath))
        {
            try
            {
                // Gives the local copy the source's time, so the next comparison sees the two
                // files as matching.
                File.SetLastWriteTimeUtc(localDestPath, sourceModifiedUtc);
            }
            catch { }
        }
    }

    public void DeleteFile(string relativePath, Action<string> log)
    {
        string remotePath = GetRemotePath(relativePath);
        ExecuteWithRetries(() => Client.DeleteFile(remotePath), log);
    }
    
    /// <summary>
    /// Skips "." and ".." and any name with characters not allowed in local file names, so each
    /// listed name can be used as a local path part.
    /// </summary>
    private static bool IsPlainEntryName(string name) =>
        !string.IsNullOrEmpty(name) && name != "." && name != ".." &&
        name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    private static void ExecuteWithRetries(Action action, Action<string> log, int maxAttempts = 3, int delayMs = 1500)
    {
        int attempts = 0;
        while (true)
        {
            try
            {
                action();
                break;
            }
            catch (Exception ex)
            {
                attempts++;
                // With the default of 3 attempts, the first two failures are logged as 1/2 and 2/2
                // after a 1.5 s wait each, and the third failure is rethrown.
                if (attempts >= maxAttempts) throw;
                log($"   ↳ Retrying ({attempts}/{maxAttempts - 1})... {ex.Message}");
                Thread.Sleep(delayMs);
            }
        }
    }

    public void Dispose()
    {
        try 
        { 
            // The null check lets Dispose run even when Connect was never called.
            if (_client != null)
            {
                if (_client.IsConnected) _client.Disconnect();
                _client.Dispose();
            }
        } catch { }
    }
}
