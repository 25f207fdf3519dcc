/*
 * Mutable bag of one channel's settings. The tones start at Tone.None, which means no subtone, the
 * colour code starts at 1, and Raw starts as an empty array that only this assembly can reach.
 */
namespace Calrivik.Cps.Codeplug;

public sealed class Channel
{
    public int Number { get; set; }
    public string Name { get; set; } = "";
    public ChannelMode Mode { get; set; }
    public uint RxFreq { get; set; }
    public uint TxFreq { get; set; }
    public bool Timeslot2 { get; set; }
    public ushort RxTone { get; set; } = Tone.None;
    public ushort TxTone { get; set; } = Tone.None;
    public int Contact { get; set; }
    public int TgList { get; set; }
    public byte ColourCode { get; set; } = 1;
    public bool Wide { get; set; }
    public bool RxOnly { get; set; }
    public bool SkipInNetworkScan { get; set; }
    public bool SkipInAllScan { get; set; }
    public byte Power { get; set; }
    public byte TotSeconds15 { get; set; }
    public byte Squelch { get; set; }
    public uint OwnDmrId { get; set; }

    internal byte[] Raw { get; set; } = [];
}
