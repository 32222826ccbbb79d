using System.Reflection;

namespace MIREBEX.Agent;

/// <summary>This build of the agent, as files written by it name it.</summary>
internal static class AppBuild
{
    public static readonly string Current =
        typeof(AppBuild).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(AppBuild).Assembly.GetName().Version?.ToString() ?? "";
}

/// <summary>Whether this is a developer's build rather than one handed to users.</summary>
internal static class DevBuild
{
#if DEBUG
    public const bool Current = true;
#else
    public const bool Current = false;
#endif
}
