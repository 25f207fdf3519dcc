/*
 * A named list whose Contacts entries are plain integers; it starts empty.
 */
namespace Calrivik.Cps.Codeplug;

public sealed class TgList
{
    public int Index { get; set; }
    public string Name { get; set; } = "";
    public List<int> Contacts { get; } = new();
}
