/*
 * Implements the remote-client contract for FTP and FTPS on a FluentFTP async client, which is set
 * up once in the constructor. The client type depends on the proxy kind, and the encryption mode
 * depends on the protocol. A certificate with policy errors is decided by the trust store, keyed
 * by the site's endpoint. Library results are turned into RemoteItem values and exceptions:
 * listings drop . and .., and an unknown time becomes null. A transfer whose status is Failed
 * throws an IOException. Verification uses a server-side hash when the server offers hashing, and
 * otherwise reads the copy back.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using FluentFTP;
using FluentFTP.Proxy.AsyncProxy;
using SelreTra.Models;
using SelreTra.Services;

namespace SelreTra.Protocols;

/// <summary>FTP, and FTPS with explicit or implicit TLS, over FluentFTP. A certificate that does not validate goes to the trust store.</summary>
public sealed class FtpRemoteClient : IRemoteClient
{
    private readonly SiteProfile _site;
    private readonly ClientContext _context;
    private readonly AsyncFtpClient _client;

    public FtpRemoteClient(SiteProfile site, ClientContext context)
    {
        _site = site;
        _context = context;

        // The proxy profile is built in every case, but the direct-connection branch below does
        // not use it.
        var proxy = context.Proxy;
        var profile = new FtpProxyProfile
        {
            ProxyHost = proxy.Host, ProxyPort = proxy.Port, ProxyCredentials = new NetworkCredential(proxy.User, proxy.Password),
            FtpHost = site.Host, FtpPort = site.EffectivePort, FtpCredentials = new NetworkCredential(site.User, site.Password),
        };
        // With an HTTP or SOCKS5 proxy, the matching proxy client connects through it; any other
        // kind connects straight to the site's host and port.
        _client = proxy.Kind switch
        {
            ProxyKind.Http => new AsyncFtpClientHttp11Proxy(profile),
            ProxyKind.Socks5 => new AsyncFtpClientSocks5Proxy(profile),
            _ => new AsyncFtpClient(site.Host, site.User, site.Password, site.EffectivePort),
        };
        // Plain FTP runs without TLS; explicit TLS upgrades the connection after connecting, and
        // implicit TLS starts encrypted.
        _client.Config.EncryptionMode = site.Protocol switch
        {
            Protocol.FtpsExplicit => FtpEncryptionMode.Explicit,
            Protocol.FtpsImplicit => FtpEncryptionMode.Implicit,
            _ => FtpEncryptionMode.None,
        };
        _client.ValidateCertificate += OnCertificate;
        // Library trace levels are collapsed to two: Error stays Error, and every other level is
        // logged as Status. Messages are trimmed of their trailing line breaks.
        if (context.Log is { } log)
            _client.LegacyLogger = (level, message) => log(level == FtpTraceLevel.Error ? LogKind.Error : LogKind.Status, message.Trim());
    }

    public bool IsConnected => _client.IsConnected;

    public async Task ConnectAsync(CancellationToken ct)
    {
        // Connects only when not already connected, so the same call also serves to reconnect.
        if (!_client.IsConnected) await _client.Connect(ct);
    }

    private void OnCertificate(FluentFTP.Client.BaseClient.BaseFtpClient control, FtpSslValidationEventArgs e)
    {
        // A certificate that validates is accepted without asking anyone.
        if (e.PolicyErrors == System.Net.Security.SslPolicyErrors.None)
        {
            e.Accept = true;
            return;
        }
        var certificate = e.Certificate;
        var details = $"Subject: {certificate.Subject}\nIssuer: {certificate.Issuer}\n" +
                      $"Valid from {certificate.GetEffectiveDateString()} to {certificate.GetExpirationDateString()}\nProblem: {e.PolicyErrors}";
        // Otherwise the trust store decides, given the certificate's SHA-256 hash and a readable
        // summary of subject, issuer, validity and the policy errors.
        e.Accept = _context.Trust.Check("TLS certificate", _site.Endpoint, certificate.GetCertHashString(HashAlgorithmName.SHA256), details);
    }

    public Task<string> GetHomeDirectoryAsync(CancellationToken ct) => _client.GetWorkingDirectory(ct);

    public async Task<IReadOnlyList<RemoteItem>> ListAsync(string path, CancellationToken ct)
    {
        // The Modify option asks for modification times. Only plain files carry a size. A time of
        // DateTime.MinValue means the server gave none, so it becomes null.
        var listing = await _client.GetListing(path, FtpListOption.Modify, ct);
        return listing.Where(i => i.Name is not ("." or ".."))
            .Select(i => new RemoteItem(i.Name, RemotePath.Combine(path, i.Name), i.Type == FtpObjectType.Directory, i.Type == FtpObjectType.Link,
                i.Type == FtpObjectType.File ? i.Size : 0, i.Modified == DateTime.MinValue ? null : i.Modified))
            .ToList();
    }

    public async Task<RemoteItem?> StatFileAsync(string path, CancellationToken ct)
    {
        // Three round trips: existence, time, size. The name is the last segment of the normalized
        // path, so "/a/b/c.txt" gives "c.txt".
        if (!await _client.FileExists(path, ct)) return null;
        var modified = await _client.GetModifiedTime(path, ct);
        return new RemoteItem(RemotePath.Normalize(path).Split('/')[^1], RemotePath.Normalize(path), false, false,
            await _client.GetFileSize(path, 0, ct), modified == DateTime.MinValue ? null : modified);
    }

    /// <summary>
    /// Passing true also creates missing parent folders.
    /// </summary>
    public Task CreateDirectoryAsync(string path, CancellationToken ct) => _client.CreateDirectory(path, true, ct);

    public Task DeleteFileAsync(string path, CancellationToken ct) => _client.DeleteFile(path, ct);

    public Task DeleteDirectoryAsync(string path, CancellationToken ct) => _client.DeleteDirectory(path, ct);

    public Task RenameAsync(string from, string to, CancellationToken ct) => _client.Rename(from, to, ct);

    public async Task UploadAsync(string localPath, string remotePath, bool resume, IProgress<long> progress, CancellationToken ct)
    {
        // The fourth argument stops FluentFTP from creating the remote folder, so the caller must
        // make it first. FluentFTP does no verification here; VerifyAsync is a separate step. Only
        // a Failed status throws, and any other status returns normally.
        var status = await _client.UploadFile(localPath, remotePath, resume ? FtpRemoteExists.Resume : FtpRemoteExists.Overwrite, false,
            FtpVerify.None, new DirectProgress<FtpProgress>(p => progress.Report(p.TransferredBytes)), ct);
        if (status == FtpStatus.Failed) throw new IOException($"The server did not accept {remotePath}.");
    }

    public async Task DownloadAsync(string remotePath, string localPath, bool resume, IProgress<long> progress, CancellationToken ct)
    {
        // The mode decides whether an existing local file is resumed or replaced; progress
        // forwards FluentFTP's cumulative byte count.
        var status = await _client.DownloadFile(localPath, remotePath, resume ? FtpLocalExists.Resume : FtpLocalExists.Overwrite,
            FtpVerify.None, new DirectProgress<FtpProgress>(p => progress.Report(p.TransferredBytes)), ct);
        if (status == FtpStatus.Failed) throw new IOException($"{remotePath} could not be downloaded.");
    }

    public Task SetModifiedTimeAsync(string path, DateTime modifiedUtc, CancellationToken ct) => _client.SetModifiedTime(path, modifiedUtc, ct);

    /// <summary>A hash that the server computes where it offers one; else the copy is read back.</summary>
    public async Task<VerifyResult> VerifyAsync(string localPath, string remotePath, CancellationToken ct)
    {
        // NONE means the server advertised no hash command. Otherwise a SHA-256 checksum is
        // requested, and it is used only if the reply is valid.
        if (_client.HashAlgorithms != FtpHashAlgorithm.NONE)
        {
            var hash = await _client.GetChecksum(remotePath, FtpHashAlgorithm.SHA256, ct);
            if (hash.IsValid) return new VerifyResult(hash.Verify(localPath), $"{hash.Algorithm} computed by the server");
        }

        byte[] local;
        // Fallback: the local file is hashed first.
        await using (var stream = File.OpenRead(localPath)) local = await SHA256.HashDataAsync(stream, ct);
        using var sha = SHA256.Create();
        // The copy is streamed from the server into a hashing stream that discards the bytes, so
        // nothing is stored. The block must end before sha.Hash is read, because closing the
        // CryptoStream hashes the final block.
        await using (var copy = new CryptoStream(Stream.Null, sha, CryptoStreamMode.Write))
        {
            if (!await _client.DownloadStream(copy, remotePath, token: ct)) throw new IOException($"{remotePath} could not be read back.");
        }
        return new VerifyResult(local.AsSpan().SequenceEqual(sha.Hash), "SHA-256 of the local file and of the copy read back");
    }

    public async ValueTask DisposeAsync()
    {
        // A failing disconnect is ignored for the listed exception types, so the client is still
        // disposed.
        try { if (_client.IsConnected) await _client.Disconnect(); }
        catch (Exception ex) when (ex is IOException or FluentFTP.Exceptions.FtpException or ObjectDisposedException or TimeoutException) { }
        await _client.DisposeAsync();
    }
}
