using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace MIREBEX.Core.Utils
{
    [JsonSerializable(typeof(DatabaseWrapper))]
    [JsonSerializable(typeof(Settings))]
    [JsonSerializable(typeof(BlacklistStore.Envelope))]
    [JsonSerializable(typeof(Dictionary<string, string>))]
    [JsonSerializable(typeof(List<HashSet<string>>))]
    public partial class CoreJsonContext : JsonSerializerContext;
}
