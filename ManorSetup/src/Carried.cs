using System.Security.Cryptography;
using System.Text.Json;

namespace Manor.Setup;

/// <summary>
///  What setup writes into the install folder: the agents it carried, each with the SHA-256 it
///  had when it left, and the list of them that names what's aboard.
/// </summary>
internal static class Carried
{
    public const string Manifest = "carried.json";

    /// <summary>
    ///  The bundle written to <paramref name="folder"/>: every release written out, and
    ///  carried.json naming them and their hashes. The manifest is written beside its old copy
    ///  and moved into place whole, and whatever else is in the folder is removed.
    /// </summary>
    public static IReadOnlyList<BundledRelease> Write(Bundle bundle, string folder)
    {
        // The folder may not exist on a first install; each WriteOut below writes into it.
        Directory.CreateDirectory(folder);

        // The same list is written out, named in the manifest and returned, so all three agree.
        IReadOnlyList<BundledRelease> tools = bundle.Agents;

        foreach (BundledRelease tool in tools)
        {
            bundle.WriteOut(tool, folder);
        }

        string path = Path.Combine(folder, Manifest);
        // The manifest is built under a side name first, so a failed write leaves the old
        // carried.json in place rather than a partial one.
        string next = path + ".new";

        using (FileStream stream = File.Create(next))
        {
            using Utf8JsonWriter json = new(stream, new() { Indented = true });

            json.WriteStartObject();
            json.WriteString("built", bundle.Built);
            json.WriteStartArray("releases");

            foreach (BundledRelease tool in tools)
            {
                json.WriteStartObject();
                json.WriteString("id", tool.Id);
                json.WriteString("name", tool.Name);
                json.WriteString("version", tool.Version);
                json.WriteString("file", tool.File);
                json.WriteString("sha256", tool.Sha256);
                json.WriteString("kind", tool.Kind);
                json.WriteEndObject();
            }

            json.WriteEndArray();
            json.WriteEndObject();
        }

        // The move replaces carried.json in one step, so a reader sees either the old list or the
        // new one.
        File.Move(next, path, overwrite: true);

        // A release the next edition no longer carries would leave its last copy behind.
        // Anything in here that this write didn't come from goes.
        HashSet<string> known = new(
            tools.Select(r => r.File).Append(Manifest), StringComparer.OrdinalIgnoreCase);

        // The names kept are the releases' File values and the manifest itself, compared without
        // case. A folder whose name isn't among them is removed with everything inside it.
        foreach (string leftOver in Directory.EnumerateFileSystemEntries(folder))
        {
            if (!known.Contains(Path.GetFileName(leftOver)))
            {
                if (Directory.Exists(leftOver))
                {
                    Directory.Delete(leftOver, recursive: true);
                }
                else
                {
                    File.Delete(leftOver);
                }
            }
        }

        return tools;
    }
}
