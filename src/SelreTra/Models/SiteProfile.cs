/*
 * Holds a site's connection settings, stored as JSON. The computed properties are excluded from
 * the JSON and worked out from the stored fields on each read, so a saved port of 0 keeps
 * following the protocol's default.
 */
using SelreTra.Protocols;

namespace SelreTra.Models;

/// <summary>A saved site from the Site Manager, or one made by quick connect.</summary>
public sealed class SiteProfile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public Protocol Protocol { get; set; } = Protocol.Sftp;
    public string Host { get; set; } = "";

    /// <summary>0 for the protocol's default port.</summary>
    public int Port { get; set; }

    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public string PrivateKeyPath { get; set; } = "";
    public string KeyPassphrase { get; set; } = "";
    public string LocalDirectory { get; set; } = "";
    public string RemoteDirectory { get; set; } = "";

    /// <summary>
    /// A port of 0 or less falls back to the protocol's default: FTP over implicit TLS with Port 0
    /// gives 990.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int EffectivePort => Port > 0 ? Port : ProtocolInfo.For(Protocol).DefaultPort;

    /// <summary>
    /// An unnamed site shows as user@host.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayName => Name.Length > 0 ? Name : $"{User}@{Host}";

    /// <summary>
    /// Both clients use this host:port text as the key when they ask the trust store about a
    /// certificate or host key.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Endpoint => $"{Host}:{EffectivePort}";

    /// <summary>
    /// Shallow copy; every field is a string, number, enum or Guid, so edits to the copy do not
    /// reach the original. The Id is kept.
    /// </summary>
    public SiteProfile Clone() => (SiteProfile)MemberwiseClone();

    /// <summary>
    /// Any code that turns the profile into text gets DisplayName.
    /// </summary>
    public override string ToString() => DisplayName;
}
