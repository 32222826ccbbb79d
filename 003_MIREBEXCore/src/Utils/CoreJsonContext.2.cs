using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MIREBEX.Core.Utils;

[JsonSerializable(typeof(Settings))]
[JsonSerializable(typeof(DatabaseWrapper))]
[JsonSerializable(typeof(List<HashSet<string>>))]
[JsonSerializable(typeof(BlacklistStore.Envelope))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, IncludeFields = true)]
public partial class CoreJsonContext : JsonSerializerContext;
