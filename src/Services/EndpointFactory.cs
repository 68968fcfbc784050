/*
 * Turns a folder box's text into the endpoint that serves it: an ftp:// address becomes an FTP
 * endpoint, anything else a local (or network) folder.
 */
namespace EasySyncFiles.Services;

public static class EndpointFactory
{
    /// <summary>
    /// The user and password are used only by an FTP address that carries no credentials itself.
    /// </summary>
    public static ISyncEndpoint Create(string path, string user, string password)
    {
        if (path.Trim().StartsWith("ftp://", StringComparison.OrdinalIgnoreCase))
            return new FtpEndpoint(path.Trim(), user, password);

        return new LocalEndpoint(path);
    }
}
