/*
 * Syncs against a real FTP server (pyftpdlib) that the fixture starts on 127.0.0.1 on a free
 * port, with a user and password, over a temporary folder that the tests also read directly.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using EasySyncFiles.Models;
using EasySyncFiles.Services;
using Xunit;

namespace EasySyncFiles.Tests;

public sealed class FtpServer : IDisposable
{
    public TempFolder Folder { get; } = new();
    public int Port { get; }
    private readonly Process _process;

    public FtpServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        _process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
            $"-m pyftpdlib -i 127.0.0.1 -p {Port} -w -u tester -P secret -d \"{Folder.Root}\"")
        { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true })!;
        _process.BeginErrorReadLine();
        _process.BeginOutputReadLine();

        // Waits until the server accepts connections.
        for (int attempt = 0; ; attempt++)
        {
            try { using var client = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) when (attempt < 100) { Thread.Sleep(100); }
        }
    }

    public string Url(string folder) => $"ftp://127.0.0.1:{Port}/{folder}";

    public void Dispose()
    {
        try { _process.Kill(); _process.WaitForExit(); } catch { }
        Folder.Dispose();
    }
}

public class FtpSyncTests(FtpServer server) : IClassFixture<FtpServer>
{
    private AppSettings Settings(string dir1, string dir2, SyncMode mode = SyncMode.Dir1ToDir2) =>
        new() { Directory1 = dir1, Directory2 = dir2, Mode = mode, FtpUser = "tester", FtpPassword = "secret" };

    [Fact]
    public void LocalToFtp_UploadsIntoTheBaseFolderWithSubfoldersAndSourceTimes()
    {
        using var local = new TempFolder();
        local.Write("a.txt", "a", Engine.OldTime);
        local.Write("sub/deep/b.txt", "b");

        var (result, _) = Engine.Run(Settings(local.Root, server.Url("up/base")));

        Assert.Equal((2, 0), (result.Copied, result.Errors));
        Assert.Equal("b", server.Folder.Read("up/base/sub/deep/b.txt"));
        Assert.Equal(Engine.OldTime, File.GetLastWriteTimeUtc(server.Folder.PathOf("up/base/a.txt")));

        var (again, _) = Engine.Run(Settings(local.Root, server.Url("up/base")));
        Assert.Equal(2, again.Skipped);
    }

    [Fact]
    public void FtpToLocal_DownloadsWithTheServerFileTimes()
    {
        using var local = new TempFolder();
        server.Folder.Write("down/sub/c.txt", "c", Engine.OldTime);

        var (result, _) = Engine.Run(Settings(local.Root, server.Url("down"), SyncMode.Dir2ToDir1));

        Assert.Equal(1, result.Copied);
        Assert.Equal("c", local.Read("sub/c.txt"));
        Assert.Equal(Engine.OldTime, File.GetLastWriteTimeUtc(local.PathOf("sub/c.txt")));
    }

    [Fact]
    public void FtpToFtp_CopiesThroughATemporaryFile()
    {
        server.Folder.Write("from/sub/d.txt", "d", Engine.OldTime);

        var (result, _) = Engine.Run(Settings(server.Url("from"), server.Url("to")));

        Assert.Equal(1, result.Copied);
        Assert.Equal("d", server.Folder.Read("to/sub/d.txt"));
        Assert.Equal(Engine.OldTime, File.GetLastWriteTimeUtc(server.Folder.PathOf("to/sub/d.txt")));
    }

    [Fact]
    public void Bidirectional_DeletesOnTheServerAFileDeletedLocally()
    {
        using var local = new TempFolder();
        local.Write("keep.txt", "k");
        local.Write("sub/gone.txt", "g");
        var settings = Settings(local.Root, server.Url("both"), SyncMode.Bidirectional);
        try
        {
            Engine.Run(settings);
            Assert.True(server.Folder.Has("both/sub/gone.txt"));

            File.Delete(local.PathOf("sub/gone.txt"));
            var (result, log) = Engine.Run(settings);

            Assert.Equal(1, result.Deleted);
            Assert.False(server.Folder.Has("both/sub/gone.txt"));
            Assert.True(server.Folder.Has("both/keep.txt"));
            Assert.Contains(log, line => line.Contains("[DELETED IN #2 (FTP)] sub/gone.txt"));
        }
        finally
        {
            File.Delete(SyncEngine.GetMemoryFilePath(settings.Directory1, settings.Directory2));
        }
    }

    [Fact]
    public void MissingBaseFolder_ListsAsEmptyAndCompleteButARefusedSubfolderMakesTheListingIncomplete()
    {
        using var endpoint = new FtpEndpoint(server.Url("not/there"), "tester", "secret");
        endpoint.Connect(_ => { });

        var files = endpoint.ListFiles(new ExclusionMatcher(""), _ => { }, CancellationToken.None, out bool listingOk);

        Assert.Empty(files);
        Assert.True(listingOk);

        // The server answers 550 to a listing of a link that leads outside its root folder.
        using var outside = new TempFolder();
        outside.Write("f.txt", "f");
        server.Folder.Write("refusing/open/g.txt", "g");
        Process.Start("ln", $"-s \"{outside.Root}\" \"{server.Folder.PathOf("refusing/linked")}\"")!.WaitForExit();
        using var refusing = new FtpEndpoint(server.Url("refusing"), "tester", "secret");
        refusing.Connect(_ => { });

        var listed = refusing.ListFiles(new ExclusionMatcher(""), _ => { }, CancellationToken.None, out bool refusedOk);

        Assert.Equal(new[] { "open/g.txt" }, listed.Keys);
        Assert.False(refusedOk);
    }
}
