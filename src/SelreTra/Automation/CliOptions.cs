using System.IO;
using SelreTra.Models;
using SelreTra.Services;

namespace SelreTra.Automation;

/// <summary>
/// The command line for an ad hoc transfer, e.g.
/// <code>SelreTra.exe upload --site "Customer (EU)" --local C:\Exports --remote /IN --if-exists overwrite --parallel 3 --verify</code>
/// </summary>
public sealed class CliOptions
{
    public List<string> Positional { get; } = new();

    private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _flags = new(StringComparer.OrdinalIgnoreCase);

    private static readonly HashSet<string> Flags = new(StringComparer.OrdinalIgnoreCase) { "all", "no-subfolders", "verify", "move", "trust-new" };
    private static readonly HashSet<string> Values = new(StringComparer.OrdinalIgnoreCase) { "site", "local", "remote", "mask", "parallel", "if-exists" };

    /// <summary>
    /// Accept and remember a server's host key, or certificate, the first time it is seen. A key that has CHANGED is refused whatever this is set to.
    /// Without it the run stops at the first server it has not met.
    /// </summary>
    public bool TrustNew => _flags.Contains("trust-new");

    /// <exception cref="ArgumentException">A flag takes a value that is missing or not recognised.</exception>
    public static CliOptions Parse(string[] args)
    {
        var options = new CliOptions();
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (!arg.StartsWith("--", StringComparison.Ordinal))
            {
                options.Positional.Add(arg);
                continue;
            }

            var name = arg[2..];
            if (Flags.Contains(name)) { options._flags.Add(name); continue; }
            if (!Values.Contains(name)) throw new ArgumentException($"Unknown option --{name}.");
            if (i + 1 >= args.Length) throw new ArgumentException($"--{name} needs a value.");
            options._values[name] = args[++i];
        }
        return options;
    }

    private string Required(string name) =>
        _values.TryGetValue(name, out var v) && v.Trim().Length > 0
            ? v
            : throw new ArgumentException($"--{name} is required.");

    /// <summary>Builds the job the options describe. The site is looked up in the Site Manager by name.</summary>
    public TransferJob ToJob(TransferDirection direction, SiteStore sites)
    {
        var siteName = Required("site");
        var site = sites.Find(siteName) ?? throw new ArgumentException($"There is no saved site called \"{siteName}\".");

        var parallel = 2;
        if (_values.TryGetValue("parallel", out var p) && (!int.TryParse(p, out parallel) || parallel is < 1 or > 10))
            throw new ArgumentException("--parallel must be a number from 1 to 10.");

        var ifExists = ExistsAction.Overwrite;
        if (_values.TryGetValue("if-exists", out var action))
            ifExists = action.ToLowerInvariant() switch
            {
                "overwrite" => ExistsAction.Overwrite,
                "skip" => ExistsAction.Skip,
                "resume" => ExistsAction.Resume,
                _ => throw new ArgumentException("--if-exists must be overwrite, skip or resume."),
            };

        return new TransferJob
        {
            Name = (direction == TransferDirection.Upload ? "upload" : "download") + " (command line)",
            SiteId = site.Id,
            Direction = direction,
            Mode = _flags.Contains("all") ? JobMode.AllFiles : JobMode.NewAndChanged,
            LocalPath = Path.GetFullPath(Required("local")),
            RemotePath = Required("remote"),
            IncludeSubfolders = !_flags.Contains("no-subfolders"),
            Mask = _values.GetValueOrDefault("mask", ""),
            IfExists = ifExists,
            DeleteSourceAfterTransfer = _flags.Contains("move"),
            Verify = _flags.Contains("verify"),
            Parallel = parallel,
        };
    }
}
