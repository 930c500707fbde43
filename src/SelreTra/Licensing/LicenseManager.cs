using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelreTra.Services;

namespace SelreTra.Licensing;

public enum LicenseState { Trial, TrialExpired, Unlicensed, Licensed, NotCovered }

/// <summary>What a licence key states: who it is for, how many users, and until when it covers new versions.</summary>
public sealed record LicenseInfo(string Serial, string LicensedTo, int Seats, DateOnly? UpdatesUntil);

public sealed record LicenseStatus(LicenseState State, bool CanConnect, string Summary, string Detail, LicenseInfo? Info);

public sealed class LicenseException(string message) : Exception(message);

/// <summary>
/// The licence key and the trial. A key is a statement signed with the vendor's private key, which never leaves the
/// vendor; this program holds only the public key, so it can check a key but never make one.
/// The trial runs for 30 days from the first start, and only in the standard data folder.
/// </summary>
public sealed class LicenseManager
{
    public const int TrialDays = 30;

    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEuNnVvej77dxyNo3oLJUt/uM/3f+pJFcHjalUrePvXzvouTsbTI7wpMjKp8Bveodz9a52eH2c38tbxqTlxZwzNQ==";

    private readonly string _keyFile;
    private readonly string _trialFile;
    private readonly bool _allowTrial;

    public LicenseManager(string folder, bool allowTrial)
    {
        _keyFile = Path.Combine(folder, "licence.key");
        _trialFile = Path.Combine(folder, "trial.dat");
        _allowTrial = allowTrial;
        Status = Evaluate();
    }

    public LicenseStatus Status { get; private set; }

    public event EventHandler? Changed;

    /// <summary>Reads and checks a key without saving it.</summary>
    /// <exception cref="LicenseException">The key is damaged, or was not signed by the vendor.</exception>
    public LicenseInfo Check(string key)
    {
        var parts = key.Trim().Split('.');
        if (parts.Length != 2) throw new LicenseException("This is not a SelreTra licence key.");
        byte[] payload, signature;
        try
        {
            payload = FromBase64Url(parts[0]);
            signature = FromBase64Url(parts[1]);
        }
        catch (FormatException)
        {
            throw new LicenseException("The licence key is damaged. Copy it again, all of it.");
        }

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            throw new LicenseException("The licence key is not valid.");

        try
        {
            var info = JsonSerializer.Deserialize<LicenseInfo>(payload);
            if (info is null || string.IsNullOrWhiteSpace(info.Serial) || string.IsNullOrWhiteSpace(info.LicensedTo) || info.Seats < 1)
                throw new LicenseException("The licence key is not valid.");
            return info;
        }
        catch (JsonException)
        {
            throw new LicenseException("The licence key is not valid.");
        }
    }

    /// <summary>Checks the key and saves it.</summary>
    public LicenseInfo Activate(string key)
    {
        var info = Check(key);
        File.WriteAllText(_keyFile, key.Trim());
        Refresh();
        return info;
    }

    public void Deactivate()
    {
        File.Delete(_keyFile);
        Refresh();
    }

    private void Refresh()
    {
        Status = Evaluate();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private LicenseStatus Evaluate()
    {
        LicenseInfo? info = null;
        if (File.Exists(_keyFile))
        {
            try { info = Check(File.ReadAllText(_keyFile)); }
            catch (LicenseException) { }
        }

        if (info is not null && (info.UpdatesUntil is not { } until || until >= ProductInfo.ReleaseDate))
            return new(LicenseState.Licensed, true, $"Licensed to {info.LicensedTo}",
                $"{info.Seats} user{(info.Seats == 1 ? "" : "s")}, serial {info.Serial}" +
                (info.UpdatesUntil is { } updates ? $", updates until {updates:d MMMM yyyy}" : ""), info);

        var notCovered = info is null ? "" :
            $"Your licence covers versions released up to {info.UpdatesUntil:d MMMM yyyy}; this version was released on {ProductInfo.ReleaseDate:d MMMM yyyy}. ";

        if (!_allowTrial)
            return new(info is null ? LicenseState.Unlicensed : LicenseState.NotCovered, false, "Not licensed",
                notCovered + "The trial runs only in the standard data folder. Enter a licence key to connect.", info);

        var ends = TrialStart().AddDays(TrialDays);
        var left = (int)Math.Ceiling((ends - DateTime.UtcNow).TotalDays);
        if (left > 0)
            return new(LicenseState.Trial, true, $"Trial: {left} day{(left == 1 ? "" : "s")} left",
                notCovered + $"The trial ends on {ends.ToLocalTime():d MMMM yyyy}. Buy a licence to keep connecting after that.", info);

        return new(info is null ? LicenseState.TrialExpired : LicenseState.NotCovered, false, "The trial has expired",
            notCovered + $"The {TrialDays}-day trial ended on {ends.ToLocalTime():d MMMM yyyy}. Buy a licence to connect again.", info);
    }

    /// <summary>The first start, recorded the first time it is asked for.</summary>
    private DateTime TrialStart()
    {
        if (File.Exists(_trialFile) && DateTime.TryParse(File.ReadAllText(_trialFile).Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var start) && start <= DateTime.UtcNow)
            return start;
        if (File.Exists(_trialFile)) return DateTime.MinValue;      // a record that was tampered with, or starts later than now, ends the trial
        var now = DateTime.UtcNow;
        File.WriteAllText(_trialFile, now.ToString("o", CultureInfo.InvariantCulture));
        return now;
    }

    private static byte[] FromBase64Url(string text)
    {
        var base64 = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }
}
