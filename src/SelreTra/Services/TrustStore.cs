using System.IO;

namespace SelreTra.Services;

/// <summary>Asks for a decision when a server turns up for the first time or with a changed key.</summary>
/// <param name="Changed">True when the server previously presented a different certificate or key.</param>
public sealed record TrustRequest(string Kind, string Endpoint, string Fingerprint, string Details, bool Changed);

public sealed class TrustStore
{
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _saved;
    private readonly HashSet<string> _session = new();

    private readonly Dictionary<string, HashSet<string>> _approved;
    private readonly bool _knownOnly;

    public TrustStore()
        : this(AppPaths.PathFor("trusted.json"), Policy.Current) { }

    public TrustStore(string filePath, Policy policy)
    {
        _filePath = filePath;
        _saved = filePath is null ? [] : JsonFile.Load<Dictionary<string, string>>(filePath);
        _knownOnly = policy.RequireKnownServers;
        _approved = LoadApproved(policy.KnownServersFile);
    }

    /// <summary>
    /// Reads the approved list: an endpoint and a fingerprint per line, with blank lines and lines
    /// starting with # ignored.
    /// </summary>
    internal static Dictionary<string, HashSet<string>> LoadApproved(string path)
    {
        var result = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        if (path.Length == 0) return result;

        string[] lines;
        try { lines = File.ReadAllLines(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return result; }

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;

            var parts = line.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length != 2) continue;

            if (!result.TryGetValue(parts[0], out var set)) result[parts[0]] = set = new(StringComparer.Ordinal);
            set.Add(Normalise(parts[1]));
        }
        return result;
    }

    /// <summary>
    /// Colons and capitalisation carry no meaning in a hex fingerprint, so they are dropped; an
    /// SHA256: fingerprint is kept as written.
    /// </summary>
    private static string Normalise(string fingerprint) =>
        fingerprint.StartsWith("SHA256:", StringComparison.Ordinal) ? fingerprint : fingerprint.Replace(":", "").ToUpperInvariant();

    public Func<TrustRequest, TrustDecision>? Prompt { get; set; }

    public string? LastRejection { get; private set; }

    private readonly string? _filePath;

    /// <summary>True if the server may be used; raises the prompt only when the key is unknown or changed.</summary>
    public bool Check(string kind, string endpoint, string fingerprint, string details)
    {
        var key = $"{kind}|{endpoint}";
        lock (_gate)
        {
            if (_approved.TryGetValue(endpoint, out var pinned) && pinned.Contains(Normalise(fingerprint))) return true;
            _saved.TryGetValue(key, out var known);
            if (known == fingerprint && !_knownOnly) return true;
            if (_session.Contains($"{key}|{fingerprint}")) return true;

            var changed = known is not null || pinned is not null;

            if (_knownOnly)
            {
                // The deployment already decided what is trustworthy; asking would only offer
                // the user a chance to make the wrong choice.
                LastRejection = $"The {kind} of {endpoint} ({fingerprint}) is not on your organisation's list of approved servers.";
                return false;
            }

            var decision = Prompt?.Invoke(new TrustRequest(kind, endpoint, fingerprint, details, changed))
                           ?? TrustDecision.Reject;

            switch (decision)
            {
                case TrustDecision.Once:
                    _session.Add($"{key}|{fingerprint}");
                    return true;
                case TrustDecision.Always:
                    _saved[key] = fingerprint;
                    if (_filePath is not null) JsonFile.Save(_filePath, _saved);
                    return true;
            }

            LastRejection = changed
                ? $"The {kind} of {endpoint} has changed (now {fingerprint}) and was not accepted."
                : $"The {kind} of {endpoint} ({fingerprint}) is not trusted yet.";
            return false;
        }
    }
}
