using SelreTra.Models;
using SelreTra.Services;

namespace SelreTra.Protocols;

public sealed record ProtocolInfo(string Label, int DefaultPort)
{
    public static ProtocolInfo For(Protocol protocol) => protocol switch
    {
        Protocol.Ftp => new("FTP", 21),
        Protocol.FtpsExplicit => new("FTP over explicit TLS", 21),
        Protocol.FtpsImplicit => new("FTP over implicit TLS", 990),
        _ => new("SFTP", 22),
    };
}

/// <summary>What a client may need from the program: the trust store, the proxy, a way to ask the user, and a log.</summary>
public sealed record ClientContext(TrustStore Trust, ProxySettings Proxy, Func<LoginQuestion, string?>? Interact, Action<LogKind, string>? Log);

/// <summary>A question the server asks while signing in (keyboard-interactive).</summary>
public sealed record LoginQuestion(SiteProfile Site, string Text, bool Echo);

public static class RemoteClientFactory
{
    /// <exception cref="PassphraseRequiredException">The site's private key is encrypted and no passphrase was given.</exception>
    public static IRemoteClient Create(SiteProfile site, ClientContext context) => site.Protocol switch
    {
        Protocol.Sftp => new SftpRemoteClient(site, context),
        _ => new FtpRemoteClient(site, context),
    };
}

public sealed class PassphraseRequiredException(string message) : Exception(message);

/// <summary>A transferred file proved to differ from its source.</summary>
public sealed class VerificationException(string message) : Exception(message);
