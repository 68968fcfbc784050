/*
 * Fetches a plain-text version list from a fixed URL (or the one that the environment variable
 * EASYSYNCFILES_UPDATE_URL names) and compares this app's entry with the
 * running assembly's version; it can also open the project website. CheckForNewVersionAsync
 * returns a Version only when the remote one is newer, and every failure path returns null.
 */
using System.Reflection;
using System.Diagnostics;
using System.Net.Http;

namespace EasySyncFiles.Services;

public static class UpdateChecker
{
    public static string UpdateUrl =>
        Environment.GetEnvironmentVariable("EASYSYNCFILES_UPDATE_URL") ?? "https://updates.example/apps/update.txt";
    public const string WebsiteUrl = "https://updates.example";
    private const string AppKey = "EasySyncFiles";

    /// <summary>
    /// One client is shared by every check, and the 8-second timeout stops a slow server from
    /// holding up the caller.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    public static Version CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 1);

    public static string CurrentVersionText => CurrentVersion.ToString(4);

    public static async Task<Version?> CheckForNewVersionAsync(CancellationToken token = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, UpdateUrl);
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            request.Headers.UserAgent.ParseAdd("EasySyncFiles/" + CurrentVersionText);
            using var response = await Http.SendAsync(request, token);
            if (!response.IsSuccessStatusCode) return null;
            string text = await response.Content.ReadAsStringAsync(token);
            foreach (string line in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int sep = line.IndexOf(':');
                if (sep <= 0) continue;
                string key = line[..sep].Trim();
                string value = line[(sep + 1)..].Trim();
                if (key.Equals(AppKey, StringComparison.OrdinalIgnoreCase) && Version.TryParse(value, out Version? remote))
                    return remote > CurrentVersion ? remote : null;
            }
        }
        catch { }
        // Network errors, timeouts, cancellation and a missing entry all end here, so callers
        // cannot tell them apart.
        return null;
    }

    /// <summary>
    /// UseShellExecute hands the URL to the shell, which opens it with the default handler. Mono's
    /// shell execution starts no handler for a URL, so on Unix the URL goes to xdg-open directly.
    /// </summary>
    public static void OpenDownloadWebsite() =>
        Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
            ? new ProcessStartInfo("xdg-open", WebsiteUrl)
            : new ProcessStartInfo(WebsiteUrl) { UseShellExecute = true });
}
