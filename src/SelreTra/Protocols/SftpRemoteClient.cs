/*
 * Implements the remote-client contract for SFTP on SSH.NET. The constructor assembles the sign-in
 * methods, the proxy settings and two event handlers: one hands the host key to the trust store,
 * and one passes keyboard-interactive questions to the Interact callback. An encrypted key without
 * a passphrase fails in the constructor, before any connection. Transfers are copied by hand in 64
 * KiB chunks, which allows resuming from the size of the existing target and reports absolute byte
 * counts. Verification hashes both files on this machine, reading the remote copy back over SFTP.
 */
using System.IO;
using System.Security.Cryptography;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using SelreTra.Models;
using SelreTra.Services;

namespace SelreTra.Protocols;

/// <summary>SFTP over SSH.NET: password, private key or keyboard-interactive sign-in, with the host key checked by the trust store.</summary>
public sealed class SftpRemoteClient : IRemoteClient
{
    /// <summary>
    /// Used both for the local FileStream buffers and for each chunk CopyAsync reads.
    /// </summary>
    private const int BufferSize = 64 * 1024;
    private readonly SiteProfile _site;
    private readonly ClientContext _context;
    private readonly SftpClient _client;

    /// <exception cref="PassphraseRequiredException">The private key is encrypted and the site has no passphrase.</exception>
    public SftpRemoteClient(SiteProfile site, ClientContext context)
    {
        _site = site;
        _context = context;

        // Methods are listed as key, then password, then keyboard-interactive. The last is always
        // added, so a server's prompts can still reach the user.
        var methods = new List<AuthenticationMethod>();
        if (site.PrivateKeyPath.Length > 0)
        {
            try
            {
                // When the site has a passphrase, the key is opened with it; otherwise it is
                // opened without one.
                var key = site.KeyPassphrase.Length > 0 ? new PrivateKeyFile(site.PrivateKeyPath, site.KeyPassphrase) : new PrivateKeyFile(site.PrivateKeyPath);
                methods.Add(new PrivateKeyAuthenticationMethod(site.User, key));
            }
            catch (SshPassPhraseNullOrEmptyException)
            {
                // Raised from the constructor, so the caller can ask for a passphrase and create
                // the client again.
                throw new PassphraseRequiredException($"The private key {Path.GetFileName(site.PrivateKeyPath)} is protected by a passphrase.");
            }
        }
        if (site.Password.Length > 0) methods.Add(new PasswordAuthenticationMethod(site.User, site.Password));
        var interactive = new KeyboardInteractiveAuthenticationMethod(site.User);
        interactive.AuthenticationPrompt += OnPrompt;
        methods.Add(interactive);

        var proxy = context.Proxy;
        // The proxy kind maps onto SSH.NET's proxy type; for any kind other than HTTP or SOCKS5
        // the type is None, and the proxy host and port are not used.
        var info = new ConnectionInfo(site.Host, site.EffectivePort, site.User,
            proxy.Kind switch { ProxyKind.Http => ProxyTypes.Http, ProxyKind.Socks5 => ProxyTypes.Socks5, _ => ProxyTypes.None },
            proxy.Host, proxy.Port, proxy.User, proxy.Password, methods.ToArray());
        _client = new SftpClient(info);
        _client.HostKeyReceived += OnHostKey;
    }

    public bool IsConnected => _client.IsConnected;

    public async Task ConnectAsync(CancellationToken ct)
    {
        // An open connection is left alone, which also makes this the reconnect path.
        if (_client.IsConnected) return;
        try
        {
            await _client.ConnectAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures are logged and then rethrown; cancellation is neither logged nor caught.
            Log(LogKind.Error, ex.Message);
            throw;
        }
        // The success line includes the negotiated server encryption.
        Log(LogKind.Status, $"Signed in to {_site.Endpoint} as {_site.User} ({_client.ConnectionInfo.CurrentServerEncryption})");
    }

    private void OnHostKey(object? sender, HostKeyEventArgs e)
    {
        var details = $"{e.HostKeyName}, {e.KeyLength} bits";
        // The fingerprint is prefixed "SHA256:" to form the trust store's key for this endpoint. A
        // refusal is logged with the store's own reason when it has one.
        e.CanTrust = _context.Trust.Check("SSH host key", _site.Endpoint, "SHA256:" + e.FingerPrintSHA256, details);
        if (!e.CanTrust) Log(LogKind.Error, _context.Trust.LastRejection ?? "The host key was not accepted.");
    }

    private void OnPrompt(object? sender, AuthenticationPromptEventArgs e)
    {
        foreach (var prompt in e.Prompts)
        {
            // Each prompt goes to the Interact callback. When there is no callback, or it returns
            // null, sign-in stops with an authentication error.
            var answer = _context.Interact?.Invoke(new LoginQuestion(_site, prompt.Request.Trim(), prompt.IsEchoed))
                ?? throw new SshAuthenticationException($"The server asks \"{prompt.Request.Trim()}\" and there is no one here to answer it: check the site's password or key.");
            prompt.Response = answer;
        }
    }

    /// <summary>
    /// SSH.NET's working directory after sign-in serves as the home folder; it is read without a
    /// server call.
    /// </summary>
    public Task<string> GetHomeDirectoryAsync(CancellationToken ct) => Task.FromResult(_client.WorkingDirectory);

    public async Task<IReadOnlyList<RemoteItem>> ListAsync(string path, CancellationToken ct)
    {
        var items = new List<RemoteItem>();
        await foreach (var file in _client.ListDirectoryAsync(path, ct))
        {
            // The server may list . and ..; the contract excludes them.
            if (file.Name is "." or "..") continue;
            items.Add(ToItem(file));
        }
        return items;
    }

    /// <summary>
    /// Directories always report size 0.
    /// </summary>
    private static RemoteItem ToItem(ISftpFile file) =>
        new(file.Name, file.FullName, file.IsDirectory, file.IsSymbolicLink, file.IsDirectory ? 0 : file.Length, file.LastWriteTimeUtc);

    public async Task<RemoteItem?> StatFileAsync(string path, CancellationToken ct)
    {
        try
        {
            var file = await _client.GetAsync(path, ct);
            // A directory counts as no file, the same as a missing path.
            return file.IsDirectory ? null : ToItem(file);
        }
        catch (SftpPathNotFoundException)
        {
            return null;
        }
    }

    public async Task CreateDirectoryAsync(string path, CancellationToken ct)
    {
        var current = "";
        // Walks down from the root one segment at a time: "/a/b" checks "/a", then "/a/b",
        // creating only what is missing.
        foreach (var part in RemotePath.Normalize(path).Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            current += "/" + part;
            if (await _client.ExistsAsync(current, ct)) continue;
            try
            {
                await _client.CreateDirectoryAsync(current, ct);
            }
            catch (SshException)
            {
                if (!await _client.ExistsAsync(current, ct)) throw;     // else made by another connection in the meantime
            }
        }
    }

    public Task DeleteFileAsync(string path, CancellationToken ct) => _client.DeleteFileAsync(path, ct);

    public async Task DeleteDirectoryAsync(string path, CancellationToken ct)
    {
        // Recurses into real subfolders only. A symbolic link, even one to a folder, is deleted as
        // a file, so its target's contents are not touched. The folder itself goes last, once
        // empty.
        foreach (var item in await ListAsync(path, ct))
        {
            if (item.IsDirectory && !item.IsLink) await DeleteDirectoryAsync(item.FullPath, ct);
            else await _client.DeleteFileAsync(item.FullPath, ct);
        }
        await _client.DeleteDirectoryAsync(path, ct);
    }

    public Task RenameAsync(string from, string to, CancellationToken ct) => _client.RenameFileAsync(from, to, ct);

    public async Task UploadAsync(string localPath, string remotePath, bool resume, IProgress<long> progress, CancellationToken ct)
    {
        // When resuming, the offset is the server copy's size, or 0 if there is none. With offset
        // 0, Create truncates any existing remote file.
        var offset = resume ? (await StatFileAsync(remotePath, ct))?.Size ?? 0 : 0;
        await using var source = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, true);
        await using var target = await _client.OpenAsync(remotePath, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, ct);
        // The local read starts at the offset, capped at the file's length. With a 10 MB file and
        // 4 MB already on the server, copying starts at 4 MB; if the server copy is larger,
        // nothing is copied.
        source.Seek(Math.Min(offset, source.Length), SeekOrigin.Begin);
        await CopyAsync(source, target, source.Position, progress, ct);
    }

    public async Task DownloadAsync(string remotePath, string localPath, bool resume, IProgress<long> progress, CancellationToken ct)
    {
        // The offset is the local file's length; FileShare.None keeps other writers out during the
        // download.
        var offset = resume && File.Exists(localPath) ? new FileInfo(localPath).Length : 0;
        await using var source = await _client.OpenAsync(remotePath, FileMode.Open, FileAccess.Read, ct);
        await using var target = new FileStream(localPath, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, true);
        // The remote read skips what the local file already holds, so the appended bytes continue
        // where it stops.
        source.Seek(offset, SeekOrigin.Begin);
        await CopyAsync(source, target, offset, progress, ct);
    }

    private static async Task CopyAsync(Stream source, Stream target, long done, IProgress<long> progress, CancellationToken ct)
    {
        var buffer = new byte[BufferSize];
        // The first report is the starting offset, and each later report is the running total, not
        // the bytes of one chunk, so a resumed transfer shows its true position from the start.
        progress.Report(done);
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), ct);
            done += read;
            progress.Report(done);
        }
    }

    /// <summary>
    /// SSH.NET's call is synchronous, so it runs on the thread pool; the token only stops it before
    /// it starts.
    /// </summary>
    public Task SetModifiedTimeAsync(string path, DateTime modifiedUtc, CancellationToken ct) =>
        Task.Run(() => _client.SetLastWriteTimeUtc(path, modifiedUtc), ct);

    public async Task<VerifyResult> VerifyAsync(string localPath, string remotePath, CancellationToken ct)
    {
        byte[] local;
        // Both hashes are computed here: the local file first, then the whole remote file, read
        // back over SFTP.
        await using (var stream = File.OpenRead(localPath)) local = await SHA256.HashDataAsync(stream, ct);
        await using var remote = await _client.OpenAsync(remotePath, FileMode.Open, FileAccess.Read, ct);
        var copy = await SHA256.HashDataAsync(remote, ct);
        return new VerifyResult(local.AsSpan().SequenceEqual(copy), "SHA-256 of the local file and of the copy read back");
    }

    private void Log(LogKind kind, string text) => _context.Log?.Invoke(kind, text);

    public ValueTask DisposeAsync()
    {
        // A failing disconnect is ignored for these exception types, so Dispose always runs.
        try { if (_client.IsConnected) _client.Disconnect(); }
        catch (Exception ex) when (ex is SshException or IOException or ObjectDisposedException) { }
        _client.Dispose();
        return ValueTask.CompletedTask;
    }
}
