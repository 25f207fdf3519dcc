/*
 * Channel mode, chosen per channel: analog FM or digital DMR.
 */
namespace Calrivik.Cps.Codeplug;

public enum ChannelMode { Fm = 0, Dmr = 1 }
