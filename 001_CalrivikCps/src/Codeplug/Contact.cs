/*
 * Mutable bag of one contact's settings; Raw starts empty and only this assembly can reach it.
 */
namespace Calrivik.Cps.Codeplug;

public sealed class Contact
{
    public int Index { get; set; }
    public string Name { get; set; } = "";
    public uint Number { get; set; }
    public CallType Type { get; set; }
    public byte TimeslotOverride { get; set; }

    internal byte[] Raw { get; set; } = [];
}
