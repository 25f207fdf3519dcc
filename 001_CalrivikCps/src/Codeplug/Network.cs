namespace Calrivik.Cps.Codeplug;

public sealed class Network
{
    public int Index { get; set; }
    public string Name { get; set; } = "";
    // 32x32, 5-6-5 по строкам. null — у этой сети своего логотипа нет.
    public ushort[]? Logo { get; set; }
    /// <summary>
    /// The list instance cannot be replaced, only edited in place.
    /// </summary>
    public List<int> Channels { get; } = new();
}
