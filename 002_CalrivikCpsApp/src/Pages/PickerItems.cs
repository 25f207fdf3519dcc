namespace Calrivik.Cps.App.Pages;

/// <summary>A contact offered for picking: its position and the text shown.</summary>
public sealed record ContactChoice(int Index, string Label);

/// <summary>A channel offered for picking, with the text shown for it.</summary>
public sealed record PickLine(ChannelRow Row, string Label);
