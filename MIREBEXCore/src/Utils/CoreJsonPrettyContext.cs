using MIREBEX.Core.Utils;

namespace MIREBEX.Core.Utils {
	using global::System.Text.Json.Serialization;

	[JsonSourceGenerationOptions(IncludeFields = true, PropertyNameCaseInsensitive = true, WriteIndented = true)]
	[JsonSerializable(typeof(global::MIREBEX.Core.Utils.DatabaseWrapper))]
	public partial class CoreJsonPrettyContext : JsonSerializerContext {
	}
}
