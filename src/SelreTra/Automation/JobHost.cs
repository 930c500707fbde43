using SelreTra.Models;
using SelreTra.Protocols;
using SelreTra.Services;

namespace SelreTra.Automation;

public static class JobHost
{
    /// <summary>
    /// A runner whose connections are made for the site with its own log left out, as the queue's worker
    /// connections are: the job's log says what was moved, not the protocol's chatter.
    /// </summary>
    public static JobRunner CreateRunner(SiteProfile site, AppSettings settings, TrustStore trust, AuditLog audit,
        Action<LogKind, string> log) =>
        new(() => RemoteClientFactory.Create(site, new ClientContext(trust, settings.Proxy, null, null)), audit, log);
}
