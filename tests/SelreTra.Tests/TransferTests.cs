/*
 * Runs the command-line host end to end against local SFTP, plain FTP and both kinds of FTPS
 * servers on fixed ports. Each test writes a sites.json with one site named test into a fresh
 * CliHost and uploads into a random folder under /data. It then checks the result on the server's
 * own disk under ServerRoot. The tests cover trust prompting, the upload options, saved and
 * watched jobs, and keys that need a passphrase. Exit code 3 marks both refused trust and a failed
 * sign-in.
 */
using System.Diagnostics;
using SelreTra.Models;
using SelreTra.Protocols;
using SelreTra.Services;

namespace SelreTra.Tests;

/// <summary>The command line's jobs against the local servers that tests/servers.sh starts.</summary>
public class TransferTests
{
    /// <summary>
    /// The server's disk folder behind the client's "/"; RemoteFolder prefixes remote paths with
    /// it.
    /// </summary>
    private const string ServerRoot = "/srv/selretra";
    private const string KeyFile = "/tmp/selretra-servers/client_key";

    /// <summary>
    /// SFTP uses 2222 and implicit FTPS 2990, while plain FTP and explicit FTPS share 2121.
    /// </summary>
    private static SiteProfile Site(Protocol protocol, string password = "selretra-pass") => new()
    {
        Name = "test", Protocol = protocol, Host = "127.0.0.1", User = "selretra", Password = password,
        Port = protocol switch { Protocol.Sftp => 2222, Protocol.FtpsImplicit => 2990, _ => 2121 },
    };

    private static CliHost Host(SiteProfile site)
    {
        var cli = new CliHost();
        cli.Write("sites.json", new SiteStore { Sites = [site] });
        return cli;
    }

    /// <summary>A fresh folder on the server, as the server's own disk sees it, and its path as the client names it.</summary>
    private static (string Disk, string Remote) RemoteFolder()
    {
        // Eight hex digits of a new Guid give each test its own remote folder.
        var remote = "/data/" + Guid.NewGuid().ToString("N")[..8];
        return (ServerRoot + remote, remote);
    }

    private static string LocalTree(params (string Path, string Text)[] files)
    {
        var root = Directory.CreateTempSubdirectory("selretra-local-").FullName;
        foreach (var (path, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path))!);
            File.WriteAllText(Path.Combine(root, path), text);
            // A fixed write time lets AssertSameTree check whether times were carried across.
            File.SetLastWriteTimeUtc(Path.Combine(root, path), new DateTime(2025, 6, 1, 8, 30, 15, DateTimeKind.Utc));
        }
        return root;
    }

    /// <summary>
    /// Compares the sorted relative file lists, then each file's bytes, and, when times is set,
    /// each UTC write time.
    /// </summary>
    private static void AssertSameTree(string expected, string actual, bool times)
    {
        var files = Directory.GetFiles(expected, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(expected, f)).Order().ToList();
        Assert.Equal(files, Directory.GetFiles(actual, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(actual, f)).Order());
        foreach (var file in files)
        {
            Assert.Equal(File.ReadAllBytes(Path.Combine(expected, file)), File.ReadAllBytes(Path.Combine(actual, file)));
            if (times) Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(expected, file)), File.GetLastWriteTimeUtc(Path.Combine(actual, file)));
        }
    }

    [Theory]
    [InlineData(Protocol.Sftp)]
    [InlineData(Protocol.Ftp)]
    [InlineData(Protocol.FtpsExplicit)]
    [InlineData(Protocol.FtpsImplicit)]
    public void FolderGoesUpAndComesBack(Protocol protocol)
    {
        using var cli = Host(Site(protocol));
        var local = LocalTree(("a.txt", "alpha"), ("x/b.txt", "bravo"), ("x/y/c.txt", "charlie"), ("x/y/z/d.txt", new string('d', 300_000)),
            ("w/e.txt", "echo"), ("w/v/f.txt", "foxtrot"));
        var (disk, remote) = RemoteFolder();
        string[] upload = ["upload", "--site", "test", "--local", local, "--remote", remote, "--parallel", "3", "--verify"];

        // Every protocol except plain FTP has a fingerprint, so the first try fails with 3 and
        // names the SSH key or the 64-hex-digit certificate hash, along with the --trust-new hint.
        if (protocol != Protocol.Ftp)
        {
            var refused = cli.Run(upload);
            Assert.Equal(3, refused.Code);
            Assert.Matches(protocol == Protocol.Sftp ? @"SSH host key of 127\.0\.0\.1:2222 \(SHA256:" : @"TLS certificate of 127\.0\.0\.1:\d+ \([0-9A-F]{64}\)", refused.Err);
            Assert.Contains("--trust-new", refused.Err);
        }

        // --trust-new accepts and saves the fingerprint; all six files go up, including the
        // 300,000-byte one.
        var first = cli.Run([.. upload, "--trust-new"]);
        Assert.True(first.Code == 0, first.Out + first.Err);
        Assert.Contains("6 transferred", first.Out);
        // Only the SFTP checks compare write times.
        AssertSameTree(local, disk, times: protocol == Protocol.Sftp);
        if (protocol != Protocol.Ftp) Assert.Contains(protocol == Protocol.Sftp ? "SHA256:" : "TLS certificate|127.0.0.1", File.ReadAllText(Path.Combine(cli.Data, "trusted.json")));

        // The same upload finds every file up to date.
        var again = cli.Run(upload);                       // trusted now, without --trust-new
        Assert.Equal(0, again.Code);
        Assert.Contains("Nothing to transfer", again.Out);

        var back = Path.Combine(cli.Home, "back");
        var download = cli.Run("download", "--site", "test", "--local", back, "--remote", remote);
        Assert.True(download.Code == 0, download.Out + download.Err);
        AssertSameTree(local, back, times: protocol == Protocol.Sftp);

        // Exactly one log file exists, and audit.csv has a row for the download.
        Assert.Contains("Uploaded x/y/z/d.txt", File.ReadAllText(Directory.GetFiles(Path.Combine(cli.Data, "logs")).Single()));
        Assert.Contains(",Job: download (command line),Download,test,127.0.0.1:", File.ReadAllText(Path.Combine(cli.Data, "audit.csv")));
    }

    [Fact]
    public void UploadOptionsChooseWhatIsSentAndHow()
    {
        using var cli = Host(Site(Protocol.Sftp));
        var local = LocalTree(("a.txt", "old-a"), ("b.csv", "b"), ("big.bin", "first half "), ("sub/c.txt", "c"));
        var (disk, remote) = RemoteFolder();
        (int Code, string Out, string Err) Upload(params string[] options) =>
            cli.Run(["upload", "--site", "test", "--local", local, "--remote", remote, "--trust-new", .. options]);

        // ';' separates mask patterns; b.csv fails the mask and --no-subfolders leaves out
        // sub/c.txt.
        Assert.Equal(0, Upload("--mask", "*.txt;*.bin", "--no-subfolders").Code);
        Assert.Equal(["a.txt", "big.bin"], Directory.GetFileSystemEntries(disk).Select(Path.GetFileName).Order());

        File.WriteAllText(Path.Combine(local, "a.txt"), "new-a");
        // --all selects a.txt even though it was sent before, and --if-exists skip leaves the
        // server copy untouched.
        Assert.Contains("0 transferred (0 bytes), 1 skipped", Upload("--mask", "a.txt", "--all", "--if-exists", "skip").Out);
        Assert.Equal("old-a", File.ReadAllText(Path.Combine(disk, "a.txt")));
        // Without --if-exists, the existing file is overwritten.
        var overwrite = Upload("--mask", "a.txt", "--all", "--verify");
        Assert.Contains("1 transferred", overwrite.Out);
        Assert.Equal("new-a", File.ReadAllText(Path.Combine(disk, "a.txt")));

        File.AppendAllText(Path.Combine(local, "big.bin"), "and the rest");
        // The server copy is set to the first part of the local file, so resume appends only the
        // rest.
        File.WriteAllText(Path.Combine(disk, "big.bin"), "first half ");   // only what was sent before, so resume appends the rest
        Assert.Equal(0, Upload("--mask", "big.bin", "--all", "--if-exists", "resume").Code);
        Assert.Equal("first half and the rest", File.ReadAllText(Path.Combine(disk, "big.bin")));

        // --move deletes the local file after it is sent.
        Assert.Equal(0, Upload("--mask", "*.csv", "--move").Code);
        Assert.Equal("b", File.ReadAllText(Path.Combine(disk, "b.csv")));
        Assert.False(File.Exists(Path.Combine(local, "b.csv")));

        // Same server, wrong password: sign-in fails with exit code 3 and ERROR on stderr.
        var wrong = Host(Site(Protocol.Sftp, password: "wrong"));
        var denied = wrong.Run("upload", "--site", "test", "--local", local, "--remote", remote, "--trust-new");
        Assert.Equal(3, denied.Code);
        Assert.Contains("ERROR", denied.Err);
    }

    [Fact]
    public async Task SavedJobsRunByNameByIdAndWhenWatched()
    {
        using var cli = Host(Site(Protocol.Sftp));
        var local = LocalTree(("one.txt", "1"));
        var (disk, remote) = RemoteFolder();
        var id = Guid.NewGuid();
        // Raw JSON refers to the site by the Id stored in sites.json and switches Watch on or off.
        string Jobs(bool watch) => $$"""
            { "Jobs": [ { "Id": "{{id}}", "Name": "Nightly", "SiteId": "{{JsonSite(cli)}}", "Direction": "Upload",
                          "LocalPath": "{{local}}", "RemotePath": "{{remote}}", "Watch": {{(watch ? "true" : "false")}} } ] }
            """;
        cli.Write("jobs.json", Jobs(false));
        // A mask that matches no file sends nothing but saves the host key, so the later run and
        // watch commands, which have no --trust-new, are accepted.
        cli.Run("upload", "--site", "test", "--local", local, "--remote", "/data", "--mask", "none", "--trust-new");

        // "nightly" finds the job named Nightly, so names match regardless of case.
        Assert.Equal(0, cli.Run("run", "nightly").Code);
        Assert.True(File.Exists(Path.Combine(disk, "one.txt")));
        File.WriteAllText(Path.Combine(local, "two.txt"), "2");
        Assert.Equal(0, cli.Run("run", id.ToString()).Code);
        Assert.True(File.Exists(Path.Combine(disk, "two.txt")));

        cli.Write("jobs.json", Jobs(true));
        // watch runs on a worker thread with a 60-second limit; the 2-second delay gives it time
        // to start before the new file is written.
        var watch = Task.Run(() => cli.Run(TimeSpan.FromSeconds(60), "watch"));
        await Task.Delay(2000);
        File.WriteAllText(Path.Combine(local, "three.txt"), "3");
        var clock = Stopwatch.StartNew();
        while (!File.Exists(Path.Combine(disk, "three.txt")) && clock.Elapsed < TimeSpan.FromSeconds(30)) await Task.Delay(250);
        Assert.True(File.Exists(Path.Combine(disk, "three.txt")));

        // After Watch is turned off in jobs.json, the watch command must exit with 0 and must have
        // printed the folder it watched.
        cli.Write("jobs.json", Jobs(false));
        var ended = await watch;
        Assert.True(ended.Code == 0, ended.Out + ended.Err);
        Assert.Contains("Nightly: watching " + local, ended.Out);
    }

    /// <summary>
    /// Reads back the site Id from the sites.json that Host wrote.
    /// </summary>
    private static string JsonSite(CliHost cli) =>
        JsonFile.Load<SiteStore>(Path.Combine(cli.Data, "sites.json")).Sites[0].Id.ToString();

    [Fact]
    public async Task EncryptedKeySignsInOnlyWithItsPassphrase()
    {
        // A prompt that answers Once accepts the server's key for this store.
        var trust = new TrustStore(Path.Combine(Directory.CreateTempSubdirectory().FullName, "trusted.json"), new Policy()) { Prompt = _ => TrustDecision.Once };
        var context = new ClientContext(trust, new ProxySettings(), null, null);
        var site = Site(Protocol.Sftp, password: "");
        site.PrivateKeyPath = KeyFile;
        // A key file with no passphrase makes Create throw before any connection.
        Assert.Throws<PassphraseRequiredException>(() => RemoteClientFactory.Create(site, context));

        site.KeyPassphrase = "key-pass";
        await using var client = RemoteClientFactory.Create(site, context);
        await client.ConnectAsync(CancellationToken.None);
        // Signing in with the passphrase works, and the root listing shows the data folder.
        Assert.Contains(await client.ListAsync("/", CancellationToken.None), i => i is { Name: "data", IsDirectory: true });
    }
}
