namespace Calrivik.Cps.Radio;

/// <summary>One setting of the firmware: its id, its range and its value.</summary>
public sealed record RegistryEntry(ushort Id, short Min, short Max, short Value);
