using System.Security.Cryptography;

namespace Manor.Setup;

/// <summary>SHA256SUMS.txt, as sha256sum writes it, and the SHA-256 it lists for a file.</summary>
internal static class Sums
{
    /// <summary>
    /// File name to lowercase hex digest, one "digest  name" (or "digest *name") line each; blank
    /// lines and # comments are skipped, and a line of any other shape makes the list unusable.
    /// </summary>
    public static Dictionary<string, string> Parse(string text)
    {
        var sums = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var lines = text.TrimStart('\uFEFF').Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            int gap = line.IndexOfAny([' ', '\t']);
            var sha = gap == 64 ? line[..64].ToLowerInvariant() : "";
            var file = gap == 64 ? line[gap..].Trim().TrimStart('*') : "";
            if (file.Length == 0 || !sha.All(Uri.IsHexDigit))
                throw new InvalidDataException($"SHA256SUMS.txt line {i + 1} isn't a SHA-256 and a file name: {line}");
            sums[file] = sha;
        }
        return sums;
    }

    /// <summary>The SHA-256 of what the stream holds from where it stands, in lowercase hex.</summary>
    public static string Of(Stream s)
    {
        using var sha = SHA256.Create();
        return Convert.ToHexStringLower(sha.ComputeHash(s));
    }
}
