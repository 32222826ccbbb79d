using System.Text.Json;
using System.Text.Json.Serialization;

namespace MIREBEX.Core.Utils;

[JsonSerializable(typeof(System.Collections.Generic.Dictionary<string, string>))]
[JsonSerializable(typeof(MIREBEX.Core.Utils.DatabaseWrapper))]
[JsonSerializable(typeof(MIREBEX.Core.Utils.Settings))]
[JsonSerializable(typeof(BlacklistStore.Envelope))]
[JsonSerializable(typeof(System.Collections.Generic.List<System.Collections.Generic.HashSet<string>>))]

public partial class CoreJsonContext
{
}
