using System.Text.Json.Serialization;
using static MIREBEX.Core.AI.NpuLock;

namespace MIREBEX.Core.AI;

/// <summary>
/// NpuLock.Owner 的 JSON 序列化上下文（System.Text.Json 源生成器）。
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(Owner))]
internal partial class OwnerJson : JsonSerializerContext;
