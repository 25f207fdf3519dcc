/*
 * Adds a fixed set of FM simplex channels to a CodeplugData model and gathers them in one network
 * named NetworkName. An existing network with that name and existing matching FM channels are
 * reused, so a repeated call creates no duplicates. Only the model changes; a new network's slot
 * is chosen when the data is written.
 */
namespace Calrivik.Cps.Codeplug;

/// <summary>Сформировать сеть каналов совместной работы в диапазонах 144-146 и 430-440 МГц.</summary>
public static class FmSimplex
{
    public const string NetworkName = "FM симплекс";

    /// <summary>
    /// Values use Channel.RxFreq's units, e.g. 14_550_000 appears as 145.500 in the channel name.
    /// </summary>
    public static readonly uint[] Frequencies =
    {
        14_550_000, 14_540_000, 14_542_500, 14_545_000,
        14_547_500, 14_552_500, 14_555_000, 14_557_500,
        43_350_000, 43_340_000, 43_342_500, 43_345_000,
        43_347_500, 43_352_500, 43_355_000, 43_357_500,
    };

    /// <summary>Добавить каналы и сеть в набор кодоплага, вернуть число созданных каналов.</summary>
    public static (Network Network, int Added) AddTo(CodeplugData cp)
    {
        // With no network of that name and 68 already present, returns (null, 0) without changes;
        // a new network gets Index -1 so WriteNetworks assigns a free slot.
        var net = cp.Networks.FirstOrDefault(n => n.Name == NetworkName);
        if (net is null)
        {
            if (cp.Networks.Count >= CodeplugData.MaxNetworks)
            {
                return (null!, 0);
            }
            net = new Network { Index = -1, Name = NetworkName };
            cp.Networks.Add(net);
        }

        int added = 0;
        foreach (uint f in Frequencies)
        {
            var ch = cp.Channels.FirstOrDefault(c =>
                c.Mode == ChannelMode.Fm && c.RxFreq == f && c.TxFreq == f);
            if (ch is null)
            {
                // Lowest unused number in 1..1024; FirstOrDefault yields 0 when all are taken,
                // which ends the loop.
                int number = Enumerable.Range(1, CodeplugData.MaxChannels)
                    .FirstOrDefault(n => cp.Channels.All(c => c.Number != n));
                if (number == 0)
                {
                    break;
                }
                // The name is the band plus f/100000 and f/100 mod 1000, e.g. 43_342_500 gives "70
                // см 433.425".
                ch = new Channel
                {
                    Number = number,
                    Name = $"{(f >= 40_000_000 ? "70 см" : "2 м")} {f / 100_000}.{f / 100 % 1000:000}",
                    Mode = ChannelMode.Fm,
                    RxFreq = f,
                    TxFreq = f,
                    Wide = true,
                };
                cp.Channels.Add(ch);
                added++;
            }
            // Reused channels join the network too; once it holds 80 entries, further channels are
            // left out of it.
            if (!net.Channels.Contains(ch.Number) && net.Channels.Count < CodeplugData.ChannelsPerNetwork)
            {
                net.Channels.Add(ch.Number);
            }
        }

        // New channels were appended at the end, so this restores number order.
        cp.Channels.Sort((a, b) => a.Number.CompareTo(b.Number));
        return (net, added);
    }
}
