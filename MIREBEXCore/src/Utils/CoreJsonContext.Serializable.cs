using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using MIREBEX.Core.AI;

namespace MIREBEX.Core.Utils
{
    [JsonSerializable(typeof(DatabaseWrapper))]
    [JsonSerializable(typeof(Dictionary<string, string>))]
    [JsonSerializable(typeof(Settings))]
    [JsonSerializable(typeof(BlacklistStore.Envelope))]
    [JsonSerializable(typeof(List<HashSet<string>>))]
    public partial class CoreJsonContext : JsonSerializerContext
    {
    }
}
