using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MIREBEX.Core.Utils;

[JsonSerializable(typeof(Settings))]
[JsonSerializable(typeof(DatabaseWrapper))]
[JsonSerializable(typeof(List<HashSet<string>>))]
[JsonSerializable(typeof(BlacklistStore.Envelope))]
[JsonSerializable(typeof(Dictionary<string, string>))]
public partial class CoreJsonContext : JsonSerializerContext;
