/*
 * Checks how Brandmeister talkgroups are picked from directory pairs, shortened to radio names and
 * merged into a codeplug's contact list. Pick's result goes straight into AddTo, and a second
 * AddTo with the same groups must change nothing.
 */
using Calrivik.Cps.Codeplug;
using Calrivik.Cps.Contacts;

namespace Calrivik.Cps.Tests;

public class BrandmeisterGroupsTests
{
    [Fact]
    public void PicksRussianGroupsWithShortNamesAndAddsOnlyNewOnes()
    {
        // Only the Russian groups come back, Parrot 9990 first and the rest by ascending number;
        // 91 "World" is dropped, and "Russia / " leaves no short name, so 250 is named "TG 250".
        var picked = BrandmeisterGroups.Pick([(250013, "Russia / Saransk"), (91, "World"), (2501, "Russia - Russia Global"), (250, "Russia / ")]);
        Assert.Equal([(9990u, "Parrot"), (250u, "TG 250"), (2501u, "Russia Global"), (250013u, "Saransk")], picked);
        Assert.Equal("X", BrandmeisterGroups.ShortName(1, "Russia / Russia - X"));
        // The "Russia / " prefix is removed and the rest is cut to 16 characters, so "Q1AAG" ends
        // as "Q1A".
        Assert.Equal("Tarko-Sale / Q1A", BrandmeisterGroups.ShortName(1, "Russia / Tarko-Sale / Q1AAG"));

        var cp = new CodeplugData();
        SampleCodeplug.Fill(cp); // контакты 1–4, группа 2501 уже есть, 2509992 — абонент
        cp.ContactList.RemoveAt(2); // свободен слот 3

        var (added, skipped) = BrandmeisterGroups.AddTo(cp, [.. picked, (2509992, "Группа"), (9990, "Parrot")]);

        // Four are added: 9990 fills free slot 3, 250 and 250013 take 5 and 6, and group 2509992
        // takes 7 because the existing 2509992 is a subscriber. The known group 2501 and the
        // repeated 9990 are neither added nor counted as skipped.
        Assert.Equal((4, 0), (added, skipped));
        Assert.Equal([1, 2, 3, 4, 5, 6, 7], cp.ContactList.Select(c => c.Index));
        Assert.Equal([6u, 2501u, 9990u, 2509992u, 250u, 250013u, 2509992u], cp.ContactList.Select(c => c.Number));
        Assert.Equal(BrandmeisterGroups.AddTo(cp, picked), (0, 0));
    }

    [Fact]
    public void AddToCountsGroupsThatFindNoFreeSlot()
    {
        var cp = new CodeplugData();
        // Slots 1 to 1023 are taken, so only 1024 is left: one group goes in and the other two
        // count as skipped.
        for (int i = 1; i <= 1023; i++) cp.ContactList.Add(new Contact { Index = i, Number = (uint)i + 1_000_000 });
        Assert.Equal((1, 2), BrandmeisterGroups.AddTo(cp, [(1, "a"), (2, "b"), (3, "c")]));
        Assert.Equal(1024, cp.ContactList.Last().Index);
    }
}
