/*
 * Checks channel ordering, renumbering and network membership in a codeplug. Sorting a network
 * reorders its channel numbers, while Renumber rewrites the channels' own numbers and then makes
 * every network follow them. The FM simplex builder must reuse matching channels and be a no-op on
 * rerun. Writing to a flash image and parsing it back caps a network's membership.
 */
using Calrivik.Cps.Codeplug;

namespace Calrivik.Cps.Tests;

public class ChannelsTests
{
    /// <summary>
    /// Three channels whose list order, numbers, names and receive frequencies all disagree, so
    /// each test can tell which key drove the order.
    /// </summary>
    static CodeplugData Three()
    {
        var cp = new CodeplugData();
        cp.Channels.Add(new Channel { Number = 2, Name = "B", RxFreq = 43_000_000 });
        cp.Channels.Add(new Channel { Number = 5, Name = "C", RxFreq = 14_500_000 });
        cp.Channels.Add(new Channel { Number = 9, Name = "A", RxFreq = 14_400_000 });
        return cp;
    }

    [Fact]
    public void SortNetworkOrdersByChannelAndPutsMissingNumbersLast()
    {
        var cp = Three();
        var net = new Network { Name = "N" };
        net.Channels.AddRange([2, 77, 5, 9]);
        // By RxFreq, 9 (14_400_000) comes before 5 (14_500_000) and 2 (43_000_000); 77 has no
        // channel and is moved to the end.
        cp.SortNetwork(net, (a, b) => a.RxFreq.CompareTo(b.RxFreq));
        Assert.Equal([9, 5, 2, 77], net.Channels);
    }

    [Fact]
    public void RenumberFollowsNetworkOrderAndNetworksFollowTheNumbers()
    {
        var cp = Three();
        var net = new Network { Name = "N" };
        net.Channels.AddRange([9, 2, 300]);
        cp.Networks.Add(net);
        // The page's order: place in the networks, loose channels last.
        var place = new Dictionary<int, int> { [9] = 0, [2] = 1 };
        // Channels in the network take its order (9 then 2) and channel 5, in no network, gets
        // int.MaxValue and sorts last.
        cp.Renumber((a, b) => place.GetValueOrDefault(a.Number, int.MaxValue).CompareTo(place.GetValueOrDefault(b.Number, int.MaxValue)));
        // The list keeps its order and only the numbers change: A (was 9) becomes 1, B (was 2)
        // becomes 2, C (was 5) becomes 3.
        Assert.Equal([("B", 2), ("C", 3), ("A", 1)], cp.Channels.Select(c => (c.Name, c.Number)));
        // The network's references follow the new numbers (9→1, 2→2), and 300, which names no
        // channel, is left as it was.
        Assert.Equal([1, 2, 300], net.Channels);
    }

    [Fact]
    public void FmSimplexReusesChannelsAndRerunsAddNothing()
    {
        var cp = new CodeplugData();
        cp.Channels.Add(new Channel { Number = 1, Name = "Вызывной", Mode = ChannelMode.Fm, RxFreq = 14_550_000, TxFreq = 14_550_000 });
        var (net, added) = FmSimplex.AddTo(cp);
        // The existing FM channel on the same receive and transmit frequency is reused as the
        // first member, so 15 of the 16 members are new.
        Assert.Equal(15, added);
        Assert.Equal(16, net.Channels.Distinct().Count());
        Assert.Equal(1, net.Channels[0]);
        Assert.Equal(0, FmSimplex.AddTo(cp).Added);
        // A rerun creates no second network.
        Assert.Equal([net], cp.Networks);

        var full = new CodeplugData();
        for (int i = 0; i < CodeplugData.MaxNetworks; i++) full.Networks.Add(new Network { Index = i });
        // With every network slot taken there is nowhere to put the list, so no network is
        // returned.
        Assert.Null(FmSimplex.AddTo(full).Network);
    }

    [Fact]
    public void NetworkMembershipSurvivesTheImageUpToEightyChannels()
    {
        var cp = new CodeplugData();
        var net = new Network { Index = -1, Name = "Большая" };
        for (int n = 1; n <= 81; n++)
        {
            cp.Channels.Add(new Channel { Number = n, Name = $"К{n}", RxFreq = 14_550_000, TxFreq = 14_550_000 });
            net.Channels.Add(n);
        }
        cp.Networks.Add(net);
        var img = CodeplugTests.Blank();
        cp.WriteTo(img);

        // The network's Index of -1 comes back as 0, the Cyrillic name survives, and of its 81
        // channels only the first 80 are kept.
        var back = Assert.Single(CodeplugData.Parse(img).Networks);
        Assert.Equal(("Большая", 0), (back.Name, back.Index));
        Assert.Equal(Enumerable.Range(1, 80), back.Channels);
    }
}
