/*
 * Describes each serialized member of Settings to System.Text.Json: SettingsPropInit returns one
 * JsonPropertyInfo per member, each created against the options it is passed. Whatever a slot
 * leaves null, such as the converter, ignore rule and number handling, comes from those options or
 * from the member's type. Every slot pairs the member's name with static lambdas that cast the
 * target to Settings and read or assign the member, plus a reflection hook used only when
 * attributes are asked for. Slots share nothing but the array, each call builds a new array, and
 * the index alone decides a member's place.
 */
namespace MIREBEX.Core.Utils;

/// <summary>
/// Source-generated serializer context for core DTOs and Settings.
/// </summary>
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.Dictionary<string, string>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::DatabaseWrapper))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::Settings))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::BlacklistStore.Envelope))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::System.Collections.Generic.HashSet<string>>))]
public partial class CoreJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
{
	/// <summary>
	/// Builds the per-member metadata that the generated Settings serializer reads and writes
	/// through, so values move without reflection. Only AttributeProviderFactory uses reflection,
	/// and only when attribute data is asked for. The slot order is the order keys are written to
	/// JSON.
	/// </summary>
	private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SettingsPropInit(global::System.Text.Json.JsonSerializerOptions options)
	{
		// The length must equal the number of slots filled below. Adding a member without raising
		// it throws IndexOutOfRangeException here. Raising it without filling the new slot leaves
		// a null entry in the array.
		global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[68];
		// Slots 0 to 4 are C# properties (IsProperty = true). Every slot from 5 on is a public
		// field, and fields are serialized only because the context attribute sets IncludeFields =
		// true. Turning that option off would drop every field-backed setting from the saved file
		// without any error.
		properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.HashSet<string>>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.HashSet<string>>
		{
			// JsonPropertyName is null and no naming policy is set, so the key is the member name
			// exactly as declared, here "IncludeList". PropertyNameCaseInsensitive = true means
			// "includelist" also binds on read. Renaming a member changes its key. A file saved
			// under the old name still loads, but that member keeps its initial value, because
			// unmatched keys are skipped by default.
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).IncludeList,
			Setter = static (obj, value) => ((global::Settings)obj).IncludeList = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "IncludeList",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetProperty("IncludeList", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.HashSet<string>), [], null)
		});
		// These flags mark the member as non-nullable, but they only take effect when the
		// serializer options enable RespectNullableAnnotations, and the context attribute does not
		// set that. Without it, a JSON null is still assigned and a null value is still written as
		// null.
		properties[0].IsGetNullable = false;
		// IsGetNullable governs the value the getter returns when writing, and IsSetNullable the
		// value handed to the setter when reading. They are set one by one after creation, so
		// either can be relaxed alone. A reference-type slot that sets neither keeps the default,
		// which allows null both ways.
		properties[0].IsSetNullable = false;
		// Reading replaces the whole set through the setter rather than adding to the existing
		// one. The set built by the serializer uses the default string comparer, so lookups are
		// ordinal and case-sensitive after load even if Settings creates its own set another way.
		// Duplicate strings in the file collapse to a single entry.
		properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.HashSet<string>>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.HashSet<string>>
		{
			// IsProperty and IsPublic mark a public property, and the lambdas below go through its
			// accessors. Any code in BlackList's getter or setter therefore runs on every save,
			// and on every load that carries the key, rather than a bare field assignment.
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).BlackList,
			Setter = static (obj, value) => ((global::Settings)obj).BlackList = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "BlackList",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetProperty("BlackList", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.HashSet<string>), [], null)
		});
		properties[1].IsGetNullable = false;
		properties[1].IsSetNullable = false;
		// Same shape and load rules as BlackList in the slot above: the set is replaced on read
		// and compares case-sensitively afterwards.
		properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.HashSet<string>>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.HashSet<string>>
		{
			// The lambdas return and accept HashSet<string>, so changing SubfolderBlackList to
			// another type stops them compiling. The typeof in the reflection hook must change
			// with them, because GetProperty given a return type and an empty parameter list
			// matches only a non-indexed property of exactly that type and otherwise returns null.
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).SubfolderBlackList,
			Setter = static (obj, value) => ((global::Settings)obj).SubfolderBlackList = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "SubfolderBlackList",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetProperty("SubfolderBlackList", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.HashSet<string>), [], null)
		});
		properties[2].IsGetNullable = false;
		properties[2].IsSetNullable = false;
		// Entries are written as JSON object keys. Case-insensitive matching applies to member
		// names only, not to dictionary keys, so keys from the file keep their case. The loaded
		// dictionary uses the default ordinal comparer.
		properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.Dictionary<string, string>>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<string, string>>
		{
			// On load the JSON object becomes a new Dictionary handed to the setter, so entries
			// Settings held before the read are replaced, not merged. Each value must be a JSON
			// string or null. For example, {"a": 3} or {"a": {}} fails the whole read, because the
			// string converter accepts no number or object token.
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).DriveTypeOverrides,
			Setter = static (obj, value) => ((global::Settings)obj).DriveTypeOverrides = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "DriveTypeOverrides",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetProperty("DriveTypeOverrides", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.Dictionary<string, string>), [], null)
		});
		properties[3].IsGetNullable = false;
		properties[3].IsSetNullable = false;
		// IgnoreCondition.Always with a null getter and setter means this member is never written,
		// and a key of this name in the file is ignored. The slot still counts toward the array
		// length, so removing it also requires shrinking the array. Its value after load comes
		// only from Settings itself.
		properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			// With no getter or setter there is nothing to call. The slot still needs the bool
			// type argument and typeof(bool) in the reflection hook to match the property, or
			// attribute lookup finds nothing. No nullability flags follow, since a bool has
			// nothing to mark.
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = null,
			Setter = null,
			IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "NeedsAiComponents",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetProperty("NeedsAiComponents", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), [], null)
		});
		// The first field slot. AttributeProviderFactory switches to GetField here. Turning any of
		// these fields into a property therefore needs the matching IsProperty and GetProperty
		// form, or attribute lookup returns null.
		properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			// From here on the lambdas read and assign fields directly, so no code runs when a
			// value arrives. Anything Settings must derive from a loaded value has to be worked
			// out after the read returns, not on assignment.
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).IgnoreReadOnlyFolders,
			Setter = static (obj, value) => ((global::Settings)obj).IgnoreReadOnlyFolders = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "IgnoreReadOnlyFolders",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("IgnoreReadOnlyFolders", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// All bool members accept only JSON true or false. A quoted "true" or a 0/1 in the file
		// throws JsonException, which fails the whole Settings read rather than just this value.
		properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			// IgnoreCondition null leaves each slot to the options' DefaultIgnoreCondition. If
			// those options skip default values on write, false is left out of the file and
			// reloads at the field's initial value. A field that starts out true and was saved as
			// false would then come back true.
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).IgnoreReparsePoints,
			Setter = static (obj, value) => ((global::Settings)obj).IgnoreReparsePoints = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "IgnoreReparsePoints",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("IgnoreReparsePoints", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// A JSON null cannot be assigned to this slot or to any value-type slot (the bool, int,
		// byte, float, double and enum members), and it fails the read with JsonException. Only
		// the string, list, set and dictionary members can receive null.
		properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).ExcludeHardLinks,
			Setter = static (obj, value) => ((global::Settings)obj).ExcludeHardLinks = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "ExcludeHardLinks",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("ExcludeHardLinks", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// HasJsonInclude is false because the field is public and is seen without JsonInclude.
		// Making the field non-public would also break these lambdas, which reach it from outside
		// Settings and compile only while CoreJsonContext can access it.
		properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).GeneratePreviewThumbnails,
			Setter = static (obj, value) => ((global::Settings)obj).GeneratePreviewThumbnails = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "GeneratePreviewThumbnails",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("GeneratePreviewThumbnails", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// IsExtensionData is false on every slot, so no member collects keys the table does not
		// know. Such keys are kept nowhere on load, and the next save writes only the members
		// listed here, so an unknown key does not survive a load followed by a save.
		properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).UseNativeFfmpegBinding,
			Setter = static (obj, value) => ((global::Settings)obj).UseNativeFfmpegBinding = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "UseNativeFfmpegBinding",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("UseNativeFfmpegBinding", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// Like every member here, a missing key never calls the setter, so older files without
		// this key load with the member at its initial value.
		properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			// If the file names the same key twice, the setter runs once per occurrence and the
			// later value is kept. For example, true and then false leaves false.
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).IncludeSubDirectories,
			Setter = static (obj, value) => ((global::Settings)obj).IncludeSubDirectories = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "IncludeSubDirectories",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("IncludeSubDirectories", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// The getters and setters are static lambdas that capture nothing. Each slot's delegates
		// therefore serve every Settings instance, and the returned array holds no reference to
		// any object being serialized.
		properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).IncludeImages,
			Setter = static (obj, value) => ((global::Settings)obj).IncludeImages = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "IncludeImages",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("IncludeImages", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// PropertyName is both the key fallback, since JsonPropertyName is null, and the name
		// passed to GetField. Both strings must stay equal to the field's name; otherwise
		// attribute lookup returns null while the value still moves through the lambdas.
		properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).ExtendedFFToolsLogging,
			Setter = static (obj, value) => ((global::Settings)obj).ExtendedFFToolsLogging = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "ExtendedFFToolsLogging",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("ExtendedFFToolsLogging", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// The binding flags take Public, NonPublic and Instance but not Static, so the reflection
		// hook never finds a static member of the same name. A field hook matches by name only and
		// does not check the field's type, unlike the property hooks at the top.
		properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).LogExcludedFiles,
			Setter = static (obj, value) => ((global::Settings)obj).LogExcludedFiles = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "LogExcludedFiles",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("LogExcludedFiles", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// The setter casts obj straight to Settings, so this metadata is only valid for Settings
		// instances. The same holds for every getter and setter in the array.
		properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).AlwaysRetryFailedSampling,
			Setter = static (obj, value) => ((global::Settings)obj).AlwaysRetryFailedSampling = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "AlwaysRetryFailedSampling",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("AlwaysRetryFailedSampling", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// IgnoreBlackPixels and IgnoreWhitePixels in the next slot are separate keys. A saved file
		// can hold any of the four true and false combinations, and each loads as written.
		properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).IgnoreBlackPixels,
			Setter = static (obj, value) => ((global::Settings)obj).IgnoreBlackPixels = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "IgnoreBlackPixels",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("IgnoreBlackPixels", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		properties[16] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).IgnoreWhitePixels,
			Setter = static (obj, value) => ((global::Settings)obj).IgnoreWhitePixels = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "IgnoreWhitePixels",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("IgnoreWhitePixels", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		properties[17] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).CompareHorizontallyFlipped,
			Setter = static (obj, value) => ((global::Settings)obj).CompareHorizontallyFlipped = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "CompareHorizontallyFlipped",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("CompareHorizontallyFlipped", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		properties[18] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).IncludeNonExistingFiles,
			Setter = static (obj, value) => ((global::Settings)obj).IncludeNonExistingFiles = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "IncludeNonExistingFiles",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("IncludeNonExistingFiles", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// NumberHandling applies only to numbers. Even an options setting that reads numbers from
		// strings still rejects a quoted "true" for this and every other bool slot.
		properties[19] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).RememberDeletedContent,
			Setter = static (obj, value) => ((global::Settings)obj).RememberDeletedContent = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "RememberDeletedContent",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("RememberDeletedContent", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// ListingProvesExistence and ForgetUnlisted in the next slot are stored as separate keys
		// with no link between them here. Loading one without the other leaves the other at its
		// initial value.
		properties[20] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).ListingProvesExistence,
			Setter = static (obj, value) => ((global::Settings)obj).ListingProvesExistence = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "ListingProvesExistence",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("ListingProvesExistence", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		properties[21] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).ForgetUnlisted,
			Setter = static (obj, value) => ((global::Settings)obj).ForgetUnlisted = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "ForgetUnlisted",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("ForgetUnlisted", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// Every index is fixed by position. Inserting a member above this slot means renumbering
		// every later properties[n] and raising the array length by one; otherwise one assignment
		// overwrites another, and that member drops out of the saved file without any error.
		properties[22] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).ScanAgainstEntireDatabase,
			Setter = static (obj, value) => ((global::Settings)obj).ScanAgainstEntireDatabase = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "ScanAgainstEntireDatabase",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("ScanAgainstEntireDatabase", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// No property-level converter is set. Unless the enum type carries its own converter, the
		// value is stored as its underlying number. Reordering or renumbering FolderMatchMode
		// members then changes what saved files mean, and a number with no named member still
		// loads as that raw value.
		properties[23] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::FolderMatchMode>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::FolderMatchMode>
		{
			// Because Converter is null, the enum converter is taken from the options or from an
			// attribute on the enum type. A string enum converter registered in the options would
			// switch all three enum slots, FolderMatchMode, HardwareAccelerationMode and AiDevice,
			// to names at once, changing the saved form of each.
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).FolderMatchMode,
			Setter = static (obj, value) => ((global::Settings)obj).FolderMatchMode = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "FolderMatchMode",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("FolderMatchMode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// Must be a JSON integer within int range. A fractional value such as 1.5, or a quoted
		// number, throws on load because NumberHandling is left at the strict default.
		properties[24] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
		{
			// No range check is made on load: 0, negative and very large depths are kept. For
			// example, -3 in the file sets SameFolderDepth to -3, and any meaning of such a value
			// is settled where it is used.
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).SameFolderDepth,
			Setter = static (obj, value) => ((global::Settings)obj).SameFolderDepth = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "SameFolderDepth",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("SameFolderDepth", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// Same bool rules as the slots above. The pHash-related flags here are stored
		// independently, and nothing in this metadata ties them together.
		properties[25] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			// UsePHashing, CombineGrayscaleAndPHash and PHashRequiredMatchingSampleRatio further
			// down are each written and read on their own. A file with pHash off still carries the
			// ratio, and it loads unchanged.
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).UsePHashing,
			Setter = static (obj, value) => ((global::Settings)obj).UsePHashing = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "UsePHashing",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("UsePHashing", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		properties[26] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).CombineGrayscaleAndPHash,
			Setter = static (obj, value) => ((global::Settings)obj).CombineGrayscaleAndPHash = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "CombineGrayscaleAndPHash",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("CombineGrayscaleAndPHash", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		properties[27] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).UseExifCreationDate,
			Setter = static (obj, value) => ((global::Settings)obj).UseExifCreationDate = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "UseExifCreationDate",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("UseExifCreationDate", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// Declared non-nullable by the flags that follow. The same caveat applies: they are
		// enforced only when RespectNullableAnnotations is on.
		properties[28] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
		{
			// Any JSON string loads here, including one that names no known language, and an empty
			// string stays empty. A number or bool token in its place fails the read, since the
			// string converter accepts only strings and null.
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).LanguageCode,
			Setter = static (obj, value) => ((global::Settings)obj).LanguageCode = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "LanguageCode",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("LanguageCode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		properties[28].IsGetNullable = false;
		properties[28].IsSetNullable = false;
		// Same storage rule as FolderMatchMode. Unless FFHardwareAccelerationMode carries its own
		// converter, it is saved as a number, so member order in the enum is part of the file
		// format.
		properties[29] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::MIREBEX.Core.FFTools.FFHardwareAccelerationMode>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::MIREBEX.Core.FFTools.FFHardwareAccelerationMode>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).HardwareAccelerationMode,
			Setter = static (obj, value) => ((global::Settings)obj).HardwareAccelerationMode = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "HardwareAccelerationMode",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("HardwareAccelerationMode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// A byte, so only whole numbers 0 to 255 load. For example, 256, -1 or 12.5 in the file
		// throws JsonException instead of being clamped, and the whole Settings read fails.
		properties[30] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<byte>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<byte>
		{
			// The key is exactly Threshhold, so a file that uses any other key for this value
			// leaves the field at its initial value. Within the byte range nothing is adjusted: 0
			// and 255 both load as given.
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).Threshhold,
			Setter = static (obj, value) => ((global::Settings)obj).Threshhold = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "Threshhold",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("Threshhold", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// A float is written as the shortest text that reads back to the same float, so 0.9f
		// round-trips as 0.9. NaN and the infinities cannot be written under strict number
		// handling, and saving them throws unless the options allow named floating-point literals.
		properties[31] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
		{
			// No range check is made on load, so 150 or -5 are kept. Reading rounds to the nearest
			// float, so 0.1 in the file becomes 0.1f, which is not equal to the double 0.1 in a
			// comparison.
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).Percent,
			Setter = static (obj, value) => ((global::Settings)obj).Percent = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "Percent",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("Percent", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// Same float rules as Percent: written as the shortest round-tripping text, and NaN or
		// infinity cannot be saved under strict handling.
		properties[32] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
		{
			// A ratio kept without clamping: 1.2 or -0.5 loads unchanged, so values outside 0 to 1
			// reach whatever reads PHashRequiredMatchingSampleRatio.
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).PHashRequiredMatchingSampleRatio,
			Setter = static (obj, value) => ((global::Settings)obj).PHashRequiredMatchingSampleRatio = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "PHashRequiredMatchingSampleRatio",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("PHashRequiredMatchingSampleRatio", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// A double, with the same rules as the floats: no NaN or infinity under strict handling,
		// and no quoted numbers on read.
		properties[33] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
		{
			// A double is written as the shortest text that reads back to the same double, so 12.5
			// and 0.1 both round-trip exactly. The value is kept unclamped, negatives included.
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).PercentDurationDifference,
			Setter = static (obj, value) => ((global::Settings)obj).PercentDurationDifference = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "PercentDurationDifference",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("PercentDurationDifference", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// The minimum and maximum below are stored as two independent doubles. Their relative
		// order is not checked here, and the same number rules apply to both.
		properties[34] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).DurationDifferenceMinSeconds,
			Setter = static (obj, value) => ((global::Settings)obj).DurationDifferenceMinSeconds = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "DurationDifferenceMinSeconds",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("DurationDifferenceMinSeconds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// For example, DurationDifferenceMinSeconds 30 and DurationDifferenceMaxSeconds 10 load as
		// 30 and 10. Whatever compares a duration against them receives the pair exactly as saved.
		properties[35] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).DurationDifferenceMaxSeconds,
			Setter = static (obj, value) => ((global::Settings)obj).DurationDifferenceMaxSeconds = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "DurationDifferenceMaxSeconds",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("DurationDifferenceMaxSeconds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// Any finite double loads, 0 and negative numbers included; nothing here limits the
		// sampling duration.
		properties[36] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).MaxSamplingDurationSeconds,
			Setter = static (obj, value) => ((global::Settings)obj).MaxSamplingDurationSeconds = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "MaxSamplingDurationSeconds",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("MaxSamplingDurationSeconds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// The int members from here through MatchingMaxDegreeOfParallelism load only whole JSON
		// numbers within int range. Anything else throws on read.
		properties[37] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
		{
			// ThumbnailCount and GeneratePreviewThumbnails in slot 8 are separate keys, so a count
			// is saved and restored even while previews are off.
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).ThumbnailCount,
			Setter = static (obj, value) => ((global::Settings)obj).ThumbnailCount = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "ThumbnailCount",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("ThumbnailCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// Like ThumbnailCount, ThumbnailMaxWidth loads 0 or a negative number unchanged. This
		// table does not check that the width is usable.
		properties[38] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).ThumbnailMaxWidth,
			Setter = static (obj, value) => ((global::Settings)obj).ThumbnailMaxWidth = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "ThumbnailMaxWidth",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("ThumbnailMaxWidth", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// The three parallelism limits in this and the next two slots are independent ints. A file
		// may hold 0, -1, or an HddMaxDegreeOfParallelism above MaxDegreeOfParallelism, and all of
		// these load as written, so what they mean and how they relate is left to the code that
		// uses them.
		properties[39] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).MaxDegreeOfParallelism,
			Setter = static (obj, value) => ((global::Settings)obj).MaxDegreeOfParallelism = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "MaxDegreeOfParallelism",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("MaxDegreeOfParallelism", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		properties[40] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).HddMaxDegreeOfParallelism,
			Setter = static (obj, value) => ((global::Settings)obj).HddMaxDegreeOfParallelism = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "HddMaxDegreeOfParallelism",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("HddMaxDegreeOfParallelism", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// MatchingMaxDegreeOfParallelism closes the int group. The next slots return to strings,
		// whose null and token rules differ from those of these numbers.
		properties[41] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).MatchingMaxDegreeOfParallelism,
			Setter = static (obj, value) => ((global::Settings)obj).MatchingMaxDegreeOfParallelism = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "MatchingMaxDegreeOfParallelism",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("MatchingMaxDegreeOfParallelism", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// Declared non-nullable by the flags that follow, under the same
		// RespectNullableAnnotations caveat as LanguageCode. The string itself is stored verbatim,
		// with JSON escaping only.
		properties[42] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
		{
			// Arguments with spaces, quotes or backslashes are escaped on write and restored
			// exactly on read, so the string that comes back equals the one saved.
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).CustomFFArguments,
			Setter = static (obj, value) => ((global::Settings)obj).CustomFFArguments = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "CustomFFArguments",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("CustomFFArguments", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		properties[42].IsGetNullable = false;
		properties[42].IsSetNullable = false;
		// Non-nullable under the same caveat. An empty string and a missing key both load without
		// error, since this metadata does not validate the value.
		properties[43] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
		{
			// The path is kept as written: relative paths, trailing separators and letter case are
			// not normalized, so two spellings of one folder are two different values.
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).CustomDatabaseFolder,
			Setter = static (obj, value) => ((global::Settings)obj).CustomDatabaseFolder = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "CustomDatabaseFolder",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("CustomDatabaseFolder", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// An empty string is a non-null value and passes these flags even when annotations are
		// enforced. Only a JSON null is affected by them.
		properties[43].IsGetNullable = false;
		properties[43].IsSetNullable = false;
		// FilterByFilePathContains is a separate key from FilePathContainsTexts in the next slot.
		// The texts are saved and loaded whether the switch is on or off.
		properties[44] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).FilterByFilePathContains,
			Setter = static (obj, value) => ((global::Settings)obj).FilterByFilePathContains = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "FilterByFilePathContains",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("FilterByFilePathContains", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// A list, unlike the HashSet members. Order is kept and duplicate entries survive a save
		// and reload. Reading replaces the list through the setter rather than appending to the
		// existing one.
		properties[45] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>
		{
			// A JSON null inside the array loads as a null entry, since element nullability is not
			// checked. For example, ["a", null] gives a list of two entries, the second one null.
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).FilePathContainsTexts,
			Setter = static (obj, value) => ((global::Settings)obj).FilePathContainsTexts = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "FilePathContainsTexts",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("FilePathContainsTexts", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		properties[45].IsGetNullable = false;
		properties[45].IsSetNullable = false;
		// FilterByFilePathNotContains and its list in the next slot load independently, so
		// switching the filter off keeps the saved texts.
		properties[46] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).FilterByFilePathNotContains,
			Setter = static (obj, value) => ((global::Settings)obj).FilterByFilePathNotContains = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "FilterByFilePathNotContains",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("FilterByFilePathNotContains", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// Same list rules as FilePathContainsTexts: order and duplicates are kept, and the list is
		// replaced on load.
		properties[47] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).FilePathNotContainsTexts,
			Setter = static (obj, value) => ((global::Settings)obj).FilePathNotContainsTexts = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "FilePathNotContainsTexts",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("FilePathNotContainsTexts", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		properties[47].IsGetNullable = false;
		properties[47].IsSetNullable = false;
		// FilterByFileSize and the two size limits after it are separate keys. The limits are
		// saved and loaded even while this switch is false.
		properties[48] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).FilterByFileSize,
			Setter = static (obj, value) => ((global::Settings)obj).FilterByFileSize = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "FilterByFileSize",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("FilterByFileSize", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// The size limits are int, so a number above int.MaxValue in the file throws on load
		// rather than saturating. The unit is not fixed by this metadata.
		properties[49] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
		{
			// Nothing orders the two limits: MaximumFileSize 50 with MinimumFileSize 100 loads as
			// 50 and 100, and a negative limit is kept as well.
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).MaximumFileSize,
			Setter = static (obj, value) => ((global::Settings)obj).MaximumFileSize = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "MaximumFileSize",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("MaximumFileSize", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// MinimumFileSize comes after MaximumFileSize in the array, so a saved file lists the
		// maximum first. Swapping the two slots changes only that written order.
		properties[50] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).MinimumFileSize,
			Setter = static (obj, value) => ((global::Settings)obj).MinimumFileSize = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "MinimumFileSize",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("MinimumFileSize", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// EnablePartialClipDetection and the four PartialClip slots after it load independently.
		// The ratios, thresholds and RequireVisualMatch keep their saved values while detection is
		// off.
		properties[51] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).EnablePartialClipDetection,
			Setter = static (obj, value) => ((global::Settings)obj).EnablePartialClipDetection = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "EnablePartialClipDetection",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("EnablePartialClipDetection", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// Any finite double loads unchanged: 0.5 stays 0.5, and 2 or -1 are not rejected, so this
		// table sets no range for the ratio.
		properties[52] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).PartialClipMinRatio,
			Setter = static (obj, value) => ((global::Settings)obj).PartialClipMinRatio = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "PartialClipMinRatio",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("PartialClipMinRatio", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		properties[53] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
		{
			// The similarity threshold follows the same double rules: it is written in shortest
			// round-trip form and loaded without clamping.
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).PartialClipSimilarityThreshold,
			Setter = static (obj, value) => ((global::Settings)obj).PartialClipSimilarityThreshold = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "PartialClipSimilarityThreshold",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("PartialClipSimilarityThreshold", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// PartialClipRequireVisualMatch and PartialClipVisualThreshold in the next slot are
		// separate keys. The threshold keeps its saved value whatever this flag holds.
		properties[54] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).PartialClipRequireVisualMatch,
			Setter = static (obj, value) => ((global::Settings)obj).PartialClipRequireVisualMatch = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "PartialClipRequireVisualMatch",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("PartialClipRequireVisualMatch", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// PartialClipVisualThreshold is a double, while AiPercent and AiPartialHitPercent below
		// are floats. The file looks the same for both, but a value read into a float is rounded:
		// 0.3 becomes 0.3f, which widens to 0.30000001192092896 as a double.
		properties[55] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).PartialClipVisualThreshold,
			Setter = static (obj, value) => ((global::Settings)obj).PartialClipVisualThreshold = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "PartialClipVisualThreshold",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("PartialClipVisualThreshold", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// UseAiMatching, AiPercent, AiDevice and Gpu in this and the next three slots are stored
		// as separate keys. A file can turn AI matching off and still carry a device and a GPU,
		// all loading as written.
		properties[56] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).UseAiMatching,
			Setter = static (obj, value) => ((global::Settings)obj).UseAiMatching = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "UseAiMatching",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("UseAiMatching", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// The float rules given for Percent apply here, and no clamp is made: 120 loads as 120.
		properties[57] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).AiPercent,
			Setter = static (obj, value) => ((global::Settings)obj).AiPercent = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "AiPercent",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("AiPercent", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// Same storage rule as the other enums. Unless AiDevice carries its own converter, it is
		// saved as its underlying number.
		properties[58] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::MIREBEX.Core.AI.AiDevice>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::MIREBEX.Core.AI.AiDevice>
		{
			// A JSON null here fails the read, as for every enum slot, since an enum is a value
			// type and cannot hold null.
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).AiDevice,
			Setter = static (obj, value) => ((global::Settings)obj).AiDevice = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "AiDevice",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("AiDevice", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// Unlike LanguageCode, no nullability flags follow this slot. A null here is read and
		// written as JSON null regardless of RespectNullableAnnotations.
		properties[59] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).Gpu,
			Setter = static (obj, value) => ((global::Settings)obj).Gpu = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "Gpu",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("Gpu", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		properties[60] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).UseWindowsImageDecoder,
			Setter = static (obj, value) => ((global::Settings)obj).UseWindowsImageDecoder = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "UseWindowsImageDecoder",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("UseWindowsImageDecoder", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// SkipCloudPlaceholders is read and written like the other switches. The two set-valued
		// slots that follow return to the HashSet rules from the top of the table.
		properties[61] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).SkipCloudPlaceholders,
			Setter = static (obj, value) => ((global::Settings)obj).SkipCloudPlaceholders = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "SkipCloudPlaceholders",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("SkipCloudPlaceholders", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// Same load behaviour as the HashSet properties at the top: the set is replaced,
		// duplicates collapse, and comparisons are case-sensitive after load. For example, ".MP4"
		// and ".mp4" are then distinct entries.
		properties[62] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.HashSet<string>>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.HashSet<string>>
		{
			// Entries are stored as the file gives them, with or without a leading dot, so "mp4"
			// and ".mp4" are different members of the set.
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).ExcludedExtensions,
			Setter = static (obj, value) => ((global::Settings)obj).ExcludedExtensions = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "ExcludedExtensions",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("ExcludedExtensions", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		properties[62].IsGetNullable = false;
		properties[62].IsSetNullable = false;
		// Same HashSet rules as ExcludedExtensions: replaced on read, duplicates collapse, and
		// matching is ordinal and case-sensitive after load.
		properties[63] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.HashSet<string>>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.HashSet<string>>
		{
			// Entries are kept as given, with no trimming or path normalization. For example,
			// "cache" and " cache" with a leading space are two different members.
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).SkipFoldersContaining,
			Setter = static (obj, value) => ((global::Settings)obj).SkipFoldersContaining = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "SkipFoldersContaining",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("SkipFoldersContaining", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		properties[63].IsGetNullable = false;
		properties[63].IsSetNullable = false;
		// SkipFolderLinks is stored apart from IgnoreReparsePoints in slot 6. The two keys load
		// independently, and nothing here ties one to the other.
		properties[64] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).SkipFolderLinks,
			Setter = static (obj, value) => ((global::Settings)obj).SkipFolderLinks = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "SkipFolderLinks",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("SkipFolderLinks", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// EnableAiPartialDetection and AiPartialHitPercent in the next slot load independently, so
		// the percentage keeps its saved value while the switch is off.
		properties[65] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).EnableAiPartialDetection,
			Setter = static (obj, value) => ((global::Settings)obj).EnableAiPartialDetection = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "EnableAiPartialDetection",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("EnableAiPartialDetection", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// A float with no range check. The metadata does not fix whether the value is on a 0 to 1
		// or a 0 to 100 scale, and 150 loads as 150.
		properties[66] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
		{
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).AiPartialHitPercent,
			Setter = static (obj, value) => ((global::Settings)obj).AiPartialHitPercent = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "AiPartialHitPercent",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("AiPartialHitPercent", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// The last slot. Its index must be one less than the array length set at the top, 67 for
		// 68 entries.
		properties[67] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
		{
			// Minutes as an int with no range check: a file with -1 or 0 sets
			// DatabaseCheckpointIntervalMinutes to that value. Any special meaning of such values
			// lies with the code that reads it.
			IsProperty = false,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::Settings),
			Converter = null,
			Getter = static (obj) => ((global::Settings)obj).DatabaseCheckpointIntervalMinutes,
			Setter = static (obj, value) => ((global::Settings)obj).DatabaseCheckpointIntervalMinutes = value,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "DatabaseCheckpointIntervalMinutes",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(global::Settings).GetField("DatabaseCheckpointIntervalMinutes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)
		});
		// The array order fixes the key order in saved JSON. Reading does not depend on that
		// order, so reordering slots changes only the written layout.
		return properties;
	}
}
