/*
 * Holds application-wide state (settings, trust store, saved sites, transfer queue, licence and
 * audit log) together with the open sessions, and exposes the values the main window binds to. The
 * constructor loads settings first because the queue limits and the audit log are taken from them.
 * Licence changes and update checks feed banner text, which is recomputed through property-change
 * notifications. Sessions are created, selected, connected and closed here. The quick-connect
 * form, including a pasted URL, is turned into a SiteProfile. SaveSettings copies the queue's live
 * values back before saving.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using SelreTra.Licensing;
using SelreTra.Models;
using SelreTra.Mvvm;
using SelreTra.Protocols;
using SelreTra.Services;

namespace SelreTra.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    public MainViewModel()
    {
        Settings = AppSettings.Load();
        // The property initializers for Trust, Sites and Queue run before this constructor body,
        // so those objects already exist here.
        Sites.Load();
        Queue.MaxParallel = Settings.MaxParallelTransfers;
        Queue.ExistsPolicy = Settings.ExistsPolicy;
        Audit = AuditLog.Create(Settings);
        License = new LicenseManager(
            AppPaths.DataDirectory, !AppPaths.IsCustomDataDirectory);

        // Recompute anything derived from the licence when it changes.
        License.Changed += (_, _) =>
        {
            OnPropertyChanged(nameof(LicenseSummary));
            OnPropertyChanged(nameof(LicenseBlocksConnecting));
            OnPropertyChanged(nameof(LicenseBannerText));
            // UpdateBannerText depends on how long the licence covers updates, so it is refreshed
            // as well.
            OnPropertyChanged(nameof(UpdateBannerText));
        };
    }

    public AppSettings Settings { get; }
    public TrustStore Trust { get; } = new();
    public SiteStore Sites { get; } = new();
    public TransferQueue Queue { get; } = new();

    public LicenseManager License { get; }
    public AuditLog Audit { get; }
    public Func<LoginQuestion, string?>? Interact { get; set; }

    /// <summary>Whether transfers are verified, by setting or policy.</summary>
    public bool VerifyTransfers => Settings.VerifyTransfers || Policy.Current.RequireVerification;

    /// <summary>
    /// Each call makes a new context, but every context shares the one trust store, the current
    /// proxy setting and the Interact callback.
    /// </summary>
    public ClientContext CreateContext(Action<LogKind, string>? log) =>
        new(Trust, Settings.Proxy, Interact, log);

    public string LicenseSummary => License.Status.Summary;
    public bool LicenseBlocksConnecting => !License.Status.CanConnect;
    public string LicenseBannerText => License.Status.Detail;

    // ----- updates ------------------------------------------------------

    private UpdateInfo? _availableUpdate;
    public UpdateInfo? AvailableUpdate
    {
        get => _availableUpdate;
        set
        {
            // Set returns false when the value did not change, so the dependent properties are
            // notified only on a real change.
            if (!Set(ref _availableUpdate, value)) return;
            OnPropertyChanged(nameof(HasUpdate));
            OnPropertyChanged(nameof(UpdateBannerText));
        }
    }

    public bool HasUpdate => AvailableUpdate is not null;

    /// <summary>
    /// Asks the feed for a newer version. The quiet check at start swallows network and feed errors; the user's own
    /// check lets them through to be shown.
    /// </summary>
    public async Task CheckForUpdatesAsync(bool userInitiated)
    {
        try
        {
            // A null result clears any earlier update, which empties the banner text and makes
            // HasUpdate false.
            AvailableUpdate = await Updater.CheckAsync(Settings.UpdateFeedUrl, CancellationToken.None);
        }
        catch (Exception ex) when (!userInitiated && ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException
                                       or InvalidOperationException or UriFormatException)
        {
        }
    }

    public string UpdateBannerText
    {
        get
        {
            var update = AvailableUpdate;
            if (update is null) return "";

            // The version is shown with three components, for example 2.4.1.
            var text = $"SelreTra {update.Version.ToString(3)} is available " +
                       $"(you have {ProductInfo.VersionText}).";

            // Say so when the update is not covered by the licence.
            if (License.Status.Info?.UpdatesUntil is { } coveredUntil &&
                update.Released is { } released && released > coveredUntil)
            {
                text += $" Your licence includes versions released up to " +
                        $"{coveredUntil:d MMMM yyyy}, so you'll need to renew to use it.";
            }
            return text;
        }
    }

    // ----- sessions -----------------------------------------------------

    public ObservableCollection<SessionViewModel> Sessions { get; } = new();

    private SessionViewModel? _selectedSession;
    public SessionViewModel? SelectedSession
    {
        get => _selectedSession;
        set => Set(ref _selectedSession, value);
    }

    public SessionViewModel NewSession()
    {
        var session = new SessionViewModel(this);
        Sessions.Add(session);
        SelectedSession = session;

        // Start the local pane somewhere useful.
        _ = session.Local.NavigateAsync(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

        return session;
    }

    public async Task CloseSessionAsync(SessionViewModel session)
    {
        await session.DisconnectAsync();
        Sessions.Remove(session);

        // Closing the last session opens a fresh one, so the list is never left empty. Otherwise,
        // if nothing is selected, the last remaining session is selected.
        if (Sessions.Count == 0) NewSession();
        else if (SelectedSession is null) SelectedSession = Sessions[^1];
    }

    public async Task ConnectAsync(SiteProfile site)
    {
        var session = SelectedSession;
        // A connected or connecting session is left alone, and the site opens in a new session.
        if (session is null || session.IsConnected || session.IsConnecting)
            session = NewSession();

        SelectedSession = session;
        await session.ConnectAsync(site);
    }

    // ----- quick connect ------------------------------------------------

    private string _quickHost = "";
    private string _quickUser = "";
    private string _quickPort = "";
    private Protocol _quickProtocol = Protocol.Sftp;

    public string QuickHost { get => _quickHost; set => Set(ref _quickHost, value); }
    public string QuickUser { get => _quickUser; set => Set(ref _quickUser, value); }
    public string QuickPort { get => _quickPort; set => Set(ref _quickPort, value); }
    public Protocol QuickProtocol { get => _quickProtocol; set => Set(ref _quickProtocol, value); }

    /// <summary>
    /// Builds a site from the quick-connect fields. Accepts an FTP URL
    /// (<c>sftp://user@host:22/folder</c>) in the host box, so pasting one
    /// from a browser works.
    /// </summary>
    public SiteProfile? BuildQuickSite(string password, out string error)
    {
        error = "";
        var host = QuickHost.Trim();
        var site = new SiteProfile
        {
            Protocol = QuickProtocol,
            User = QuickUser.Trim(),
            Password = password,
        };

        if (host.Contains("://", StringComparison.Ordinal) &&
            Uri.TryCreate(host, UriKind.Absolute, out var uri))
        {
            // The scheme is matched without regard to case. Any other scheme, such as http, gives
            // null and the error below.
            var protocol = uri.Scheme.ToLowerInvariant() switch
            {
                "ftp" => Protocol.Ftp,
                "ftpes" => Protocol.FtpsExplicit,
                "ftps" => Protocol.FtpsImplicit,
                "sftp" => Protocol.Sftp,
                _ => (Protocol?)null,
            };

            if (protocol is null)
            {
                error = $"Unsupported protocol \"{uri.Scheme}\". Use ftp://, ftpes://, ftps:// or sftp://.";
                return null;
            }
            site.Protocol = protocol.Value;
            host = uri.Host;
            // A port is taken from the URL only when it is a positive non-default one. Otherwise
            // site.Port keeps its default.
            if (!uri.IsDefaultPort && uri.Port > 0) site.Port = uri.Port;

            if (uri.UserInfo.Length > 0)
            {
                // Splitting on the first colon only lets the password contain colons. Percent
                // escapes are decoded, so "user:pa%40ss" gives the user "user" and the password
                // "pa@ss", replacing the password argument.
                var parts = uri.UserInfo.Split(':', 2);
                site.User = Uri.UnescapeDataString(parts[0]);
                if (parts.Length == 2) site.Password = Uri.UnescapeDataString(parts[1]);
            }
            // A bare "/" has length 1 and sets no remote directory, while "/pub" sets "/pub".
            if (uri.AbsolutePath.Length > 1)
                site.RemoteDirectory = Uri.UnescapeDataString(uri.AbsolutePath);

            // Reflect what was parsed back into the form.
            QuickHost = host;
            QuickUser = site.User;
            QuickProtocol = site.Protocol;
            // The port written back here is read again by the check below. When the URL has no
            // port, a port already typed in the box still applies.
            if (!uri.IsDefaultPort && uri.Port > 0) QuickPort = uri.Port.ToString();
        }

        // This is also reached when a pasted URL parsed to an empty host.
        if (host.Length == 0)
        {
            error = "Enter a host name.";
            return null;
        }
        site.Host = host;

        if (QuickPort.Trim().Length > 0)
        {
            // Values such as "0", "70000" or "21a" are rejected. An empty box leaves site.Port
            // untouched.
            if (!int.TryParse(QuickPort.Trim(), out var port) || port is < 1 or > 65535)
            {
                error = "The port must be a number between 1 and 65535.";
                return null;
            }
            site.Port = port;
        }

        return site;
    }

    public void SaveSettings()
    {
        // The queue's limit and policy can be changed while the program runs, so they are copied
        // back before saving.
        Settings.MaxParallelTransfers = Queue.MaxParallel;
        Settings.ExistsPolicy = Queue.ExistsPolicy;
        Settings.Save();
    }
}
