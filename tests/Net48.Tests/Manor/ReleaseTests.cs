/*
 * Pins the setup's rules in-process: Versions.Compare orders versions, and Versions.Decide weighs
 * a carried release card against the installed one. ReleaseInfo.Parse reads cards from JSON, and
 * Sums reads checksum lists and hashes streams. LicenseFiles saves and reads back a license.
 * Date-writing code is run under a culture with a non-Gregorian calendar.
 */
using System.Text;
using System.Text.Json;
using Manor.Setup;
using Xunit;

namespace Net48.Tests.ManorSetup;

/// <summary>The rules the setup's plan and checks rest on: versions, release cards, SHA256SUMS.txt and the license kept here.</summary>
public class ReleaseTests
{
    /// <summary>
    /// Commit, dirty and built default to empty, which is how Decide's tie-breaks are reached or
    /// skipped.
    /// </summary>
    private static ReleaseInfo Card(string version, string commit = "", bool dirty = false, string built = "") => new("manor", "Manor", version, commit, dirty, built);

    [Fact]
    public void VersionsCompareByNumberWithPreReleasesFirst()
    {
        // Parts compare as numbers, so 10 beats 9; a leading v and a +build suffix are ignored,
        // and a missing part counts as 0.
        Assert.True(Versions.Compare("1.10.0", "1.9.0") > 0);
        Assert.True(Versions.Compare("1.2.0-beta.2", "1.2.0") < 0);
        // Numeric pre-release parts compare by number too, and a pre-release that is a prefix of a
        // longer one comes first.
        Assert.True(Versions.Compare("1.2.0-beta.10", "1.2.0-beta.2") > 0);
        Assert.True(Versions.Compare("1.2.0-beta", "1.2.0-beta.1") < 0);
        Assert.Equal(0, Versions.Compare("v1.2", "1.2.0+build.7"));
    }

    [Fact]
    public void DecideWeighsTheOneInstalledAgainstOurs()
    {
        var ours = Card("1.2.0", "abc", built: "2026-02-01");
        Assert.Equal(Decision.Install, Versions.Decide(ours, null));
        Assert.Equal(Decision.Update, Versions.Decide(ours, Card("1.1.9")));
        Assert.Equal(Decision.Keep, Versions.Decide(ours, Card("1.3.0")));
        // Equal versions where the installed card has no commit count as Same.
        Assert.Equal(Decision.Same, Versions.Decide(ours, Card("1.2.0")));
        Assert.Equal(Decision.Same, Versions.Decide(ours, Card("1.2.0", "abc", built: "2026-02-01")));
        // Same version with another commit: a later build date or any dirty build is kept, while
        // an earlier clean build is updated.
        Assert.Equal(Decision.Keep, Versions.Decide(ours, Card("1.2.0", "def", built: "2026-03-01")));
        Assert.Equal(Decision.Keep, Versions.Decide(ours, Card("1.2.0", "def", dirty: true, built: "2026-01-01")));
        Assert.Equal(Decision.Update, Versions.Decide(ours, Card("1.2.0", "def", built: "2026-01-01")));
    }

    [Fact]
    public void ACardNeedsAnIdAndAVersion()
    {
        // The second lacks a version, the third an id, and the last isn't an object; Parse gives
        // null for each rather than throwing.
        using var doc = JsonDocument.Parse("""[{"id":"scribe","version":"0.3.1"},{"id":"scribe"},{"version":"1.0.0"},"x"]""");
        var cards = doc.RootElement.EnumerateArray().Select(ReleaseInfo.Parse).ToList();
        // A missing name falls back to the id.
        Assert.Equal(new ReleaseInfo("scribe", "scribe", "0.3.1", "", false, ""), cards[0]);
        Assert.All(cards.Skip(1), Assert.Null);
        Assert.Equal("1.2.0 (commit abc with changes, built 2026-02-01)", Card("1.2.0", "abc", true, "2026-02-01").Describe());
    }

    [Fact]
    public void SumsReadsSha256sumsLinesInLowercase()
    {
        // The SHA-256 of ASCII abc, which Sums.Of must reproduce below.
        const string abc = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
        // Comment lines, blank lines and CRLF are skipped, hashes are lowercased, and a * before
        // the name is dropped.
        var sums = Sums.Parse($"# releases\n{abc.ToUpperInvariant()}  manor.zip\r\n\n{abc} *scribe.zip\n");
        Assert.Equal(abc, sums["manor.zip"]);
        // Lookup by file name ignores case.
        Assert.Equal(abc, sums["SCRIBE.zip"]);
        Assert.Equal(abc, Sums.Of(new MemoryStream(Encoding.ASCII.GetBytes("abc"))));
        // A hash of the wrong length, or a hash with no file name, makes the whole parse fail.
        Assert.Throws<InvalidDataException>(() => Sums.Parse("abc manor.zip"));
        Assert.Throws<InvalidDataException>(() => Sums.Parse(abc));
    }

    [Fact]
    public void DatesWrittenAreGregorianWhateverTheCulture()
    {
        var culture = Thread.CurrentThread.CurrentCulture;
        // This culture's default calendar isn't Gregorian, so a culture-formatted year would come
        // out differently.
        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
        try
        {
            var places = Places.InSandbox(Path.Combine(Path.GetTempPath(), "manor-dates-" + Guid.NewGuid().ToString("N")));
            Assert.Equal("20240501", AppsEntry.Values(places, "1.0.0", 0, new DateTime(2024, 5, 1)).Single(v => v.Name == "InstallDate").Data);
            // Only the year's shape is checked, since the date is the current one.
            Assert.Matches("^20[0-9]{2}-", EveryoneInstall.ChoicesFrom(new Options(), "1.0.0", DateTime.UtcNow).At);
        }
        finally { Thread.CurrentThread.CurrentCulture = culture; }
    }

    [Fact]
    public void TheLicenseKeptHereReadsBackFromItsSignedForm()
    {
        var places = Places.InSandbox(Path.Combine(Path.GetTempPath(), "manor-licence-" + Guid.NewGuid().ToString("N")));
        Assert.Null(LicenseFiles.Read(places));
        // Base64url without padding, placed as the middle of three dot-separated parts around a
        // dummy header and signature.
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("""{"tier":"trial","lic":"L-1","places":3,"runsUntil":"2020-01-01T00:00:00Z"}""")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        LicenseFiles.Save(places, new Granted("t2", "head." + payload + ".sig"));
        // Read takes the token from the save and the tier, expiry, license id and place count from
        // the payload.
        Assert.Equal(new HeldLicense("t2", "trial", DateTimeOffset.Parse("2020-01-01T00:00:00Z"), null, "L-1", 3), LicenseFiles.Read(places));
        Assert.False(LicenseFiles.Read(places)!.CoversStaff);
        File.WriteAllText(LicenseFiles.LicenseFile(places), "{\"token\":\"t3\",\"licence\":\"not json\"}");
        // A stored license that won't parse reads as no license at all.
        Assert.Null(LicenseFiles.Read(places));
    }
}
