using System.IO.Compression;
using System.Runtime.InteropServices;
using Manor.Contract;

namespace Manor.Contract
{
    /// <summary>The Node zip a target runs on: its architecture's name, the file, and its size in bytes (about, for what the setup says).</summary>
    internal sealed record NodePin(string Arch, string Zip, long ZipBytes);
}

namespace Manor.Setup
{
    /// <summary>
    /// Node 22.23.3, which Castellan and its staff run on: carried in this setup (releases/node-…zip) or
    /// downloaded, checked against SHA-256s, and unpacked into the Node folder.
    /// </summary>
    internal static class NodeRuntime
    {
        public const string Version = "22.23.3";

        /// <summary>The file in the Node folder that says which zip it was unpacked from.</summary>
        private const string PinFile = "node-pin.txt";

        /// <summary>The pin for 64-bit Windows on this processor, or null where Castellan doesn't run.</summary>
        public static NodePin? PinFor(Architecture os) => os switch
        {
            Architecture.X64 => new NodePin("x64", $"node-v{Version}-win-x64.zip", 34_000_000),
            Architecture.Arm64 => new NodePin("arm64", $"node-v{Version}-win-arm64.zip", 30_000_000),
            _ => null,
        };

        /// <summary>Node's zip as this setup carries it, or null when it has to be downloaded.</summary>
        public static Stream? Carried(NodePin pin) => typeof(NodeRuntime).Assembly.GetManifestResourceStream(Bundle.Prefix + pin.Zip);

        /// <summary>This setup's own SHA-256 for the zip: its line in the setup's SHA256SUMS.txt, where it has one.</summary>
        private static string? OwnSha(NodePin pin)
        {
            using var s = typeof(NodeRuntime).Assembly.GetManifestResourceStream(Bundle.Prefix + "SHA256SUMS.txt");
            return s is null ? null : Sums.Parse(new StreamReader(s).ReadToEnd()).TryGetValue(pin.Zip, out var sha) ? sha : null;
        }

        /// <summary>Whether this pin's Node is unpacked in the folder already.</summary>
        public static bool InPlace(string dir, NodePin pin)
        {
            try { return File.Exists(Path.Combine(dir, "node.exe")) && File.ReadAllText(Path.Combine(dir, PinFile)).Trim() == pin.Zip; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        }

        /// <summary>The carried zip, checked against this setup's SHA-256 for it, unpacked into nodeDir.</summary>
        public static async Task InstallCarriedAsync(NodePin pin, Stream zip, string nodeDir, string unpacked, Action<string> say)
        {
            var own = OwnSha(pin) ?? throw new InvalidDataException($"This setup carries {pin.Zip} but no SHA-256 for it, so it can't be checked: the setup is damaged. Download it again.");
            var file = await SaveAsync(zip, unpacked, pin.Zip, own);
            say($"Carried by this setup ({pin.Zip}), checked against its SHA-256.");
            Unpack(pin, file, nodeDir, say);
        }

        /// <summary>The zip downloaded from dist, checked against dist's SHASUMS256.txt and this setup's own SHA-256 for it, unpacked into nodeDir.</summary>
        public static async Task InstallAsync(NodePin pin, string nodeDir, string unpacked, HttpClient http, Action<string> say, string dist)
        {
            var listed = Sums.Parse(await http.GetStringAsync(dist + "SHASUMS256.txt"));
            if (!listed.TryGetValue(pin.Zip, out var sha))
                throw new InvalidDataException($"{new Uri(dist).Host}'s SHASUMS256.txt has no line for {pin.Zip}, so it can't be checked.");
            var own = OwnSha(pin);
            if (own is not null && own != sha)
                throw new InvalidDataException($"{new Uri(dist).Host}'s SHA-256 for {pin.Zip} isn't the one this setup knows: nothing was unpacked.");
            say($"Downloading {dist}{pin.Zip} ({pin.ZipBytes / 1_000_000} MB)...");
            using var response = await http.GetAsync(dist + pin.Zip, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            using var body = await response.Content.ReadAsStreamAsync();
            var file = await SaveAsync(body, unpacked, pin.Zip, sha);
            say("Checked against nodejs.org's SHASUMS256.txt" + (own is null ? "." : " and this setup's own SHA-256 for it."));
            Unpack(pin, file, nodeDir, say);
        }

        /// <summary>The zip written to the scratch folder, then hashed; a file that doesn't match goes.</summary>
        private static async Task<string> SaveAsync(Stream from, string unpacked, string name, string sha)
        {
            Directory.CreateDirectory(unpacked);
            var file = Path.Combine(unpacked, name);
            using (var to = File.Create(file)) await from.CopyToAsync(to);
            string actual;
            using (var read = File.OpenRead(file)) actual = Sums.Of(read);
            if (actual == sha) return file;
            File.Delete(file);
            throw new InvalidDataException($"{name} doesn't match its SHA-256 (it is {actual}, not {sha}): it was damaged on the way.");
        }

        /// <summary>The zip's one top folder (node-v…-win-…) becomes nodeDir, replacing what was there, then the pin file says which zip it is.</summary>
        private static void Unpack(NodePin pin, string file, string nodeDir, Action<string> say)
        {
            var into = Path.Combine(Path.GetDirectoryName(file)!, Path.GetFileNameWithoutExtension(file));
            if (Directory.Exists(into)) Directory.Delete(into, recursive: true);
            ZipFile.ExtractToDirectory(file, into);
            var top = Directory.GetDirectories(into) is [var only] && Directory.GetFiles(into).Length == 0 ? only : into;
            if (!File.Exists(Path.Combine(top, "node.exe"))) throw new InvalidDataException($"{pin.Zip} has no node.exe in it.");
            if (Directory.Exists(nodeDir)) Directory.Delete(nodeDir, recursive: true);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(nodeDir))!);
            Directory.Move(top, nodeDir);
            File.WriteAllText(Path.Combine(nodeDir, PinFile), pin.Zip + "\n");
            File.Delete(file);
            if (Directory.Exists(into)) Directory.Delete(into, recursive: true);
            say($"Unpacked in {nodeDir}.");
        }
    }
}
