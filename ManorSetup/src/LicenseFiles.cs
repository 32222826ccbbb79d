using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Manor.Setup;

/// <summary>
/// This PC's license as it keeps it: licence.json in <see cref="Places.LicenseHome"/>, holding the token
/// the Exchequer granted and the licence it granted it for, and this device as the Exchequer knows it.
/// </summary>
internal static class LicenseFiles
{
    /// <summary>Where the license is kept.</summary>
    public static string LicenseFile(Places places) => Path.Combine(places.LicenseHome, "licence.json");

    /// <summary>This device's id, made once and kept beside the license.</summary>
    private static string DeviceFile(Places places) => Path.Combine(places.LicenseHome, "device.json");

    /// <summary>What the Exchequer granted, written down for this PC.</summary>
    public static void Save(Places places, Granted granted)
    {
        Directory.CreateDirectory(places.LicenseHome);
        File.WriteAllText(LicenseFile(places), JsonSerializer.Serialize(new { token = granted.Token, licence = granted.License }) + "\n");
    }

    /// <summary>The license this PC holds, or null where it holds none or its record doesn't read.</summary>
    public static HeldLicense? Read(Places places)
    {
        try
        {
            var file = LicenseFile(places);
            if (!File.Exists(file)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(file).TrimStart('\uFEFF'));
            var o = doc.RootElement;
            if (o.ValueKind != JsonValueKind.Object || Staff.Str(o, "token") is not { Length: > 0 } token || Staff.Str(o, "licence") is not { Length: > 0 } licence) return null;
            return Parse(token, licence);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or FormatException) { return null; }
    }

    /// <summary>
    /// The licence's terms: a signed token whose middle part is a JSON object (base64url).
    /// It names its tier, and may name its id (lic), its places and the dates it runs and updates until.
    /// </summary>
    internal static HeldLicense? Parse(string token, string licence)
    {
        var parts = licence.Split('.');
        if (parts.Length != 3) return null;
        using var doc = JsonDocument.Parse(Base64Url(parts[1]));
        var o = doc.RootElement;
        if (o.ValueKind != JsonValueKind.Object || Staff.Str(o, "tier") is not { Length: > 0 } tier) return null;
        DateTimeOffset? When(string name) => DateTimeOffset.TryParse(Staff.Str(o, name), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var at) ? at : null;
        int places = o.TryGetProperty("places", out var p) && p.TryGetInt32(out var n) && n > 0 ? n : 1;
        return new HeldLicense(token, tier, When("runsUntil"), When("updatesUntil"), Staff.Str(o, "lic"), places);
    }

    private static string Base64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Encoding.UTF8.GetString(Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=')));
    }

    /// <summary>
    /// Asks the Exchequer about the token held here. True when it no longer knows it, and the license
    /// was forgotten; a licence it answers with is kept as the current one. An Exchequer that can't be
    /// reached, or that fails otherwise, leaves everything as it is.
    /// </summary>
    public static async Task<bool> ForgetIfUnknownAsync(Places places, ExchequerClient exchequer)
    {
        var token = LicensePlace.Token(places.LicenseHome);
        if (token is null) return false;
        string? fresh;
        try { fresh = await exchequer.FreshLicenseAsync(token); }
        catch (ExchequerRefusal) { return false; }
        try
        {
            if (fresh is not null) { Save(places, new Granted(token, fresh)); return false; }
            File.Delete(LicenseFile(places));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return fresh is null;
    }

    /// <summary>This PC as the Exchequer knows it: its id (made once, kept beside the license), its name and its architecture.</summary>
    public static DeviceInfo Device(Places places, Architecture os)
    {
        string? id = null;
        try
        {
            if (File.Exists(DeviceFile(places)))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(DeviceFile(places)));
                id = Staff.Str(doc.RootElement, "id");
            }
            if (id is not { Length: > 0 })
            {
                id = Guid.NewGuid().ToString("D");
                Directory.CreateDirectory(places.LicenseHome);
                File.WriteAllText(DeviceFile(places), JsonSerializer.Serialize(new { id }) + "\n");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { id ??= Guid.NewGuid().ToString("D"); }
        return new DeviceInfo(id!, Environment.MachineName, os == Architecture.Arm64 ? "arm64" : os == Architecture.X64 ? "x64" : os.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// This PC's hardware answer for a trial: the SHA-256 of Windows' machine id (HKLM\SOFTWARE\Microsoft\Cryptography,
    /// MachineGuid), so the service can tell one PC's second trial; null where it can't be read.
    /// </summary>
    public static string? TrialHardware()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is not string guid || guid.Length == 0) return null;
            using var sha = SHA256.Create();
            return Convert.ToHexStringLower(sha.ComputeHash(Encoding.UTF8.GetBytes(guid.Trim().ToLowerInvariant())));
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return null; }
    }
}

/// <summary>The Exchequer said no, or couldn't be reached (Status 0): why, in words, and who holds the license.</summary>
internal sealed class ExchequerRefusal(int status, string code, string message, IReadOnlyList<Holder> holders, string? ticket) : Exception(message)
{
    /// <summary>The HTTP status; 0 when the service wasn't reached.</summary>
    public int Status { get; } = status;
    /// <summary>The service's error code, or http-NNN.</summary>
    public string Code { get; } = code;
    /// <summary>The PCs that hold the license's places, where the refusal names them.</summary>
    public IReadOnlyList<Holder> Holders { get; } = holders;
    /// <summary>When to ask again, for a refusal that throttles.</summary>
    public DateTimeOffset? RetryAt { get; init; }
}

/// <summary>A sign-in the browser approved: the email and the proof to sign in with.</summary>
internal sealed record LinkApproval(string Email, string Proof);
