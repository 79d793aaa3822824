namespace AlbeZa.Core;

// Poste décrit une fois pour toutes, sans lecture de la machine.
public sealed record FixedDevice(string Hash, string Name, string OsVersion, string AppVersion) : IDeviceInfo;
