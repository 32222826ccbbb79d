namespace Manor.Setup;

/// <summary>A device's ID, name and architecture.</summary>
internal sealed record DeviceInfo(string Id, string Name, string Arch);
