using System;

namespace MIREBEX.Agent;

/// <summary>
/// v1.11.4: bump request «reset to latest settings now». SlotUtc optionally names the slot to reset.
/// Kept in the Agent namespace so both App and MIREBEXAgent share the same IPC message types.
/// </summary>
internal sealed record BumpRequest(DateTime? SlotUtc);

/// <summary>v1.11.4: folder-scan request for the given path.</summary>
internal sealed record FolderScanRequest(string Path);

/// <summary>v1.11.5: Open/Reveal-in-Explorer forwarded to the Agent. Open = open the item instead of revealing it.</summary>
internal sealed record RevealRequest(string Path, bool Open = false);

/// <summary>v1.11.6: Settings runtime-control buttons forwarded to the Agent. Target names what AutoHold applies to;
/// Pair names what AutoAllow applies to.</summary>
internal sealed record AutoHoldRequest(string Target, bool Hold);
/// <summary>
/// Positional record, so System.Text.Json binds by constructor parameter name. Renaming Pair or
/// Allow breaks messages between App and Agent until both sides are rebuilt. Allow has no default,
/// so false is sent explicitly rather than assumed.
/// </summary>
internal sealed record AutoAllowRequest(string Pair, bool Allow);

/// <summary>v1.11.6: uninstall issued from Settings. KeepData chooses whether user data is kept.</summary>
internal sealed record UninstallRequest(bool KeepData = true);
