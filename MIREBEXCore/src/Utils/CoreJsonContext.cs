using MIREBEX.Core.AI;
using MIREBEX.Core.Database;
using MIREBEX.Core.FFTools;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MIREBEX.Core.Utils;

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, IncludeFields = true)]
[JsonSerializable(typeof(Database.DatabaseWrapper))]
[JsonSerializable(typeof(Configuration.Settings))]
[JsonSerializable(typeof(BlacklistStore.Envelope))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(List<HashSet<string>>))]
public partial class CoreJsonContext : JsonSerializerContext
{
}
