/*
 * Checks that LicenseManager, given a fresh temp folder, starts a 30-day trial when trials are
 * allowed and cannot connect when they are not. It refuses forged, altered and malformed keys
 * without writing licence.key or leaving the trial. A trial start recorded after the current time
 * counts as an expired trial.
 */
using System.Security.Cryptography;
using System.Text;
using SelreTra.Licensing;

namespace SelreTra.Tests;

public class LicenceTests
{
    [Fact]
    public void TrialConnectsAndForgedOrDamagedKeysAreRefused()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var licence = new LicenseManager(folder, allowTrial: true);
        Assert.Equal((LicenseState.Trial, true, "Trial: 30 days left"), (licence.Status.State, licence.Status.CanConnect, licence.Status.Summary));
        Assert.False(new LicenseManager(Directory.CreateTempSubdirectory().FullName, allowTrial: false).Status.CanConnect);

        // A well-formed key signed with a key that is not the vendor's.
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = Encoding.UTF8.GetBytes("""{"Serial":"S-1","LicensedTo":"Forger","Seats":5,"UpdatesUntil":"2099-01-01"}""");
        // The key is the Base64Url payload, a dot, then a Base64Url P-256 ECDSA SHA-256 signature;
        // only the signing key is wrong, so a well-shaped key must be refused by its signature.
        var forged = Base64Url(payload) + "." + Base64Url(forger.SignData(payload, HashAlgorithmName.SHA256));
        // Overwriting the last four characters breaks the signature; the other three strings have
        // the wrong shape or characters.
        foreach (var key in new[] { forged, forged[..^4] + "AAAA", "not a key", "a.b.c", "!!.??" })
            Assert.Throws<LicenseException>(() => licence.Activate(key));
        // No refused key may leave a file behind or move the state away from Trial.
        Assert.False(File.Exists(Path.Combine(folder, "licence.key")));
        Assert.Equal(LicenseState.Trial, licence.Status.State);
    }

    [Fact]
    public void TrialStartLaterThanNowEndsTheTrial()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "trial.dat"), "9999-12-31");
        var status = new LicenseManager(folder, allowTrial: true).Status;
        Assert.Equal((LicenseState.TrialExpired, false), (status.State, status.CanConnect));
    }

    /// <summary>
    /// Base64Url as in RFC 4648: padding removed, '+' and '/' replaced by '-' and '_'.
    /// </summary>
    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
