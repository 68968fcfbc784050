/*
 * The startup update check against a local HTTP server named by EASYSYNCFILES_UPDATE_URL, and the
 * download site handed to the system's opener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using EasySyncFiles.Services;
using Xunit;

namespace EasySyncFiles.Tests;

public class UpdateCheckerTests
{
    [Theory]
    [InlineData("Other: 2.0\nEasySyncFiles: 9.9.9.9\n", "9.9.9.9")]
    [InlineData("EasySyncFiles: 1.0.0.1", null)]
    [InlineData("EasySyncFiles: 1.0", null)]
    [InlineData("OtherApp: 9.9.9.9", null)]
    public void Check_ReturnsOnlyANewerVersionOfThisProgram(string file, string? expected)
    {
        // Binding to port 0 lets the system pick a free port, and the probe is stopped so the
        // HttpListener below can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The server answers one request on a background thread, with the theory's file text as
        // the body; GetContext blocks until the checker connects.
        _ = Task.Run(() =>
        {
            HttpListenerContext context = listener.GetContext();
            byte[] body = Encoding.UTF8.GetBytes(file);
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        });

        // The finally block clears the variable so later tests fall back to the checker's default
        // address.
        Environment.SetEnvironmentVariable("EASYSYNCFILES_UPDATE_URL", $"http://127.0.0.1:{port}/apps/update.txt");
        try
        {
            Version? found = UpdateChecker.CheckForNewVersionAsync().GetAwaiter().GetResult();
            Assert.Equal(expected, found?.ToString());
        }
        finally
        {
            Environment.SetEnvironmentVariable("EASYSYNCFILES_UPDATE_URL", null);
        }
    }

    [Fact]
    public void OpenDownloadWebsite_HandsTheSiteToTheSystemOpener()
    {
        using var bin = new TempFolder();
        // The fake opener is a shell script that writes its arguments to opened.txt beside itself;
        // chmod makes it executable, and it is put first on PATH.
        bin.Write("xdg-open", "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/opened.txt\"\n");
        System.Diagnostics.Process.Start("chmod", $"+x \"{bin.PathOf("xdg-open")}\"").WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        Environment.SetEnvironmentVariable("PATH", bin.Root + ":" + path);
        try
        {
            UpdateChecker.OpenDownloadWebsite();
            // The opener runs as a separate process, so the test polls for its output for up to 50
            // × 100 ms, about five seconds.
            for (int i = 0; i < 50 && !bin.Has("opened.txt"); i++) Thread.Sleep(100);
            Assert.Equal(UpdateChecker.WebsiteUrl, bin.Read("opened.txt").Trim());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
