using System.Collections.Generic;
using System.Text.Json.Serialization;
using MIREBEX.Core.FFTools;
using MIREBEX.Core.AI;

namespace MIREBEX.Core.Utils;

// Serialize root
[JsonSerializable(typeof(DatabaseWrapper))]
[JsonSerializable(typeof(Settings))]
// Serialize nested types
[JsonSerializable(typeof(Dictionary<string, string>))]
// Blacklist file: envelope shape is { "version": int, "groups": [[hashes...], ...] }
[JsonSerializable(typeof(BlacklistStore.Envelope))]
[JsonSerializable(typeof(List<HashSet<string>>))]
public partial class CoreJsonContext : JsonSerializerContext
{
}
