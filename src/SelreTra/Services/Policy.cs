using System.IO;

namespace SelreTra.Services;

/// <summary>
/// Restrictions an administrator sets in policy.json beside the program. No file, no restriction.
/// </summary>
public sealed class Policy
{
    /// <summary>Every transfer is verified, whatever the settings or the job say.</summary>
    public bool RequireVerification { get; set; }

    /// <summary>Only servers on the approved list may be used; nobody is asked.</summary>
    public bool RequireKnownServers { get; set; }

    /// <summary>The approved list: an endpoint and a fingerprint a line.</summary>
    public string KnownServersFile { get; set; } = "";

    public static Policy Current { get; } = JsonFile.Load<Policy>(Path.Combine(AppContext.BaseDirectory, "policy.json"));
}

public enum TrustDecision { Once, Always, Reject }
