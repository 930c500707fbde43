namespace SelreTra.Protocols;

/// <summary>One connection to a server, whatever its protocol. Paths are absolute, with forward slashes.</summary>
public interface IRemoteClient : IAsyncDisposable
{
    bool IsConnected { get; }

    /// <summary>Connects and signs in; also reconnects a client whose connection dropped.</summary>
    Task ConnectAsync(CancellationToken ct);

    Task<string> GetHomeDirectoryAsync(CancellationToken ct);

    /// <summary>The folder's entries, without . and ..</summary>
    Task<IReadOnlyList<RemoteItem>> ListAsync(string path, CancellationToken ct);

    /// <summary>The file, or null when there is none.</summary>
    Task<RemoteItem?> StatFileAsync(string path, CancellationToken ct);

    /// <summary>Makes the folder and its missing parents; an existing folder is left alone.</summary>
    Task CreateDirectoryAsync(string path, CancellationToken ct);

    Task DeleteFileAsync(string path, CancellationToken ct);

    /// <summary>Deletes the folder with everything in it.</summary>
    Task DeleteDirectoryAsync(string path, CancellationToken ct);

    Task RenameAsync(string from, string to, CancellationToken ct);

    /// <summary>With resume, appends to what the server already has. Progress is the bytes so far.</summary>
    Task UploadAsync(string localPath, string remotePath, bool resume, IProgress<long> progress, CancellationToken ct);

    /// <summary>With resume, appends to what the local file already has. Progress is the bytes so far.</summary>
    Task DownloadAsync(string remotePath, string localPath, bool resume, IProgress<long> progress, CancellationToken ct);

    Task SetModifiedTimeAsync(string path, DateTime modifiedUtc, CancellationToken ct);

    /// <summary>Compares the local file with the server's copy.</summary>
    Task<VerifyResult> VerifyAsync(string localPath, string remotePath, CancellationToken ct);
}

/// <summary>What a verification compared, and whether the two were the same.</summary>
public sealed record VerifyResult(bool Matches, string Method)
{
    public string Describe() => Method;
}

public sealed record RemoteItem(string Name, string FullPath, bool IsDirectory, bool IsLink, long Size, DateTime? ModifiedUtc);
