using System;
using System.Net.Http;
using System.Runtime.Intrinsics;
using System.Text.Json;

namespace MIREBEX.Core.Utils;

public partial class CoreJsonContext
{
    // Shared default serializer options
    private static Lazy<JsonSerializerOptions> _jsonDefaultOptions =
        new(CreateDefaultOptions());

    /// <summary>
    /// Every caller shares this one instance, and System.Text.Json locks options after first use,
    /// so callers must copy before changing anything.
    /// </summary>
    public static JsonSerializerOptions JsonDefaultOptions => _jsonDefaultOptions.Value;

    // Builds the default options on top of the generated context
    private static JsonSerializerOptions CreateDefaultOptions()
    {
        // Only types registered on CoreJsonContext resolve through these options; any other type
        // throws.
        return new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            IncludeFields = true,
            TypeInfoResolver = Default,
        };
    }
}
