/*
 * Builds the list of DMR talkgroups the program offers by default. GetRussiaAsync downloads the
 * full talkgroup map from the Brandmeister API, and falls back to the built-in Snapshot when the
 * request or the JSON parse fails. Both paths go through Pick, which keeps ids whose decimal text
 * begins with "250", shortens each name with ShortName and puts a 9990 "Parrot" entry first. AddTo
 * then merges such a list into a codeplug's contact list: it skips group numbers already present
 * and puts each new group in the lowest contact index still free. The HttpClient is static, so
 * every call reuses one client and its 30-second timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Calrivik.Cps.Codeplug;

namespace Calrivik.Cps.Contacts;

/// <summary>Группы DMR, про которые по умолчанию знает Волна. Подтягивает список Brandmeister, а без сети берёт свой снимок.</summary>
public static class BrandmeisterGroups
{
    /// <summary>
    /// The body is deserialized as a JSON object whose keys are talkgroup numbers written as text
    /// and whose values are names; a response of any other shape ends in the JsonException
    /// fallback.
    /// </summary>
    public const string Url = "https://api.brandmeister.network/v2/talkgroup";

    /// <summary>
    /// A request that runs past 30 seconds ends in a TaskCanceledException, and the catch in
    /// GetRussiaAsync turns that into the offline fallback.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Страна берётся из кода группы: 2501 — Россия, 250013 — Саранск. Без сети — тот же отбор из запасного списка.</summary>
    public static async Task<(IReadOnlyList<(uint Id, string Name)> Groups, bool Online)> GetRussiaAsync(CancellationToken cancel = default)
    {
        // Only HTTP errors, timeouts or cancellations and JSON errors are caught here; any other
        // exception reaches the caller.
        try
        {
            var json = await Http.GetStringAsync(Url, cancel);
            // A JSON literal null deserializes to null. The empty dictionary then gives Pick
            // nothing to keep, and the count check below sends control to the fallback.
            var all = JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
            // A key that is not a valid unsigned number becomes id 0. The text "0" does not start
            // with "250", so Pick drops that entry instead of failing the whole download.
            var pick = Pick(all.Select(p => (uint.TryParse(p.Key, out var id) ? id : 0, p.Value)));
            // Pick always inserts the Parrot entry, so a count of 1 means no matching group came
            // back. The result counts as online only when at least one real group arrived.
            if (pick.Count > 1)
            {
                return (pick, true);
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Без сети берётся запасной список.
        }
        // The false flag tells the caller that the list came from the embedded Snapshot and not
        // from the network.
        return (Pick(Snapshot), false);
    }

    /// <summary>Из полного списка оставляет группы России, по номеру и без лишней приставки в имени.</summary>
    public static List<(uint Id, string Name)> Pick(IEnumerable<(uint Id, string Name)> all)
    {
        // Filters on the decimal text of the id: 2501 and 250013 pass, while 1250 does not.
        // Duplicate ids are kept here. Sorting happens before Parrot is inserted, so Parrot stays
        // first whatever its number.
        var groups = all.Where(g => g.Id.ToString().StartsWith("250", StringComparison.Ordinal))
            .Select(g => (g.Id, ShortName(g.Id, g.Name)))
            .OrderBy(g => g.Id)
            .ToList();
        // 9990 cannot pass the "250" filter, so this insert is its only source, and the result is
        // never empty.
        groups.Insert(0, (9990, "Parrot"));
        return groups;
    }

    /// <summary>Имя без приставки страны и не длиннее 16 — столько показывает рация.</summary>
    public static string ShortName(uint number, string name)
    {
        // A null name becomes empty, so the "TG" fallback below still applies.
        var n = (name ?? "").Trim();
        // Each prefix is tried in turn on the text already shortened, matched case-insensitively.
        // For example, "Russia / Saransk" loses "Russia /" and the trim leaves "Saransk".
        foreach (var prefix in new[] { "Russia /", "Russia/", "Russia -" })
        {
            if (n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                n = n.Substring(prefix.Length).Trim();
            }
        }
        // A name that was empty or only a prefix becomes "TG " plus the number. For example,
        // "Russia /" for 250013 gives "TG 250013".
        if (n.Length == 0)
        {
            n = "TG " + number;
        }
        // Cut to 16 chars, then any trailing space at the cut is removed. For example, "Russia /
        // Chaykovsky (Perm region)" becomes "Chaykovsky (Perm region)" and then "Chaykovsky
        // (Perm".
        return n.Length <= 16 ? n : n.Substring(0, 16).TrimEnd();
    }

    /// <summary>Дописывает в список только то, чего в нём нет по номеру группы: переливка того же самого не раздувает список.</summary>
    public static (int Added, int Skipped) AddTo(CodeplugData cp, IEnumerable<(uint Id, string Name)> groups)
    {
        // Only group contacts count as duplicates, so a private contact with the same number does
        // not block a group. Ids added during this call also go into the set, so an id repeated in
        // groups is added once.
        var numbers = cp.ContactList.Where(c => c.Type == CallType.Group).Select(c => c.Number).ToHashSet();
        // Holds the indices used by contacts of every type; a new group only takes an index
        // missing from this set.
        var slots = cp.ContactList.Select(c => c.Index).ToHashSet();
        // The search cursor only moves forward, because each group placed marks its own slot. For
        // example, with indices 1, 2 and 4 taken, the first new group gets 3 and the next one gets
        // 5.
        var index = 1;
        int added = 0, skipped = 0;

        foreach (var (id, name) in groups)
        {
            // A duplicate is dropped without a trace: it counts neither as added nor as skipped.
            if (!numbers.Add(id))
            {
                continue;
            }

            while (index <= CodeplugData.MaxContacts && slots.Contains(index)) // занятые номера не трогают
            {
                index++;
            }

            // Once the cursor passes MaxContacts it stays there, so every remaining new group is
            // counted as skipped.
            if (index > CodeplugData.MaxContacts)
            {
                skipped++; // список полон, достроить не на что
                continue;
            }

            cp.ContactList.Add(new Contact { Index = index, Name = name, Number = id, Type = CallType.Group });
            slots.Add(index);
            added++;
        }
        // New entries were appended at the end of the list; this sort puts the whole list back in
        // index order.
        cp.ContactList.Sort((a, b) => a.Index.CompareTo(b.Index));
        return (added, skipped);
    }

    /// <summary>Запасной список на случай, когда сети нет.</summary>
    private static readonly (uint Id, string Name)[] Snapshot =
    {
        (2501, "Russia Global"),
        (2502, "XRF250A Bridge"),
        (2503, "DSTAR-SU / 24009 (WIRES-X)"),
        (2504, "*RUSSIA* (EchoLink)"),
        (2505, "Bridge to Radiocult (FRN)"),
        (2506, "XRF250C Bridge"),
        (25011, "Russian Tech"),
        (25033, "Lampovaya"),
        (250011, "Russia / Komi"),
        (250013, "Russia / Saransk"),
        (250014, "Russia / Khabarovsk"),
        (250015, "Russia / Truck Driver RUS"),
        (250016, "Russia / Nizhnekamsk"),
        (250021, "Russia / Cheboksary"),
        (250024, "Russia / Krasnoyarsk Region"),
        (250029, "Russia / Arkhangelsk Region"),
        (250030, "Russia / Astrakhan'"),
        (250032, "Russia / Bryansk"),
        (250033, "Russia / Vladimir"),
        (250037, "Russia / Chaykovsky (Perm region)"),
        (250039, "Russia / Kaliningrad region"),
        (250040, "Russia / Kaluga"),
        (250042, "Russia / Seversk"),
        (250043, "Russia / Kirov"),
        (250048, "Russia / Lipetsk"),
        (250051, "Russia / Murmansk Region"),
        (250052, "Russia / Nizhniy Novgorod"),
        (250056, "Russia / Orenburg"),
        (250067, "Russia / Smolenskaya oblast"),
        (250069, "Russia / Tverskaya oblast"),
        (250070, "Russia / Tomsk"),
        (250071, "Russia / Tula"),
        (250073, "Russia / Ulyanovsk"),
        (250078, "Russia / 4POC"),
        (250084, "Russia / Norilsk"),
        (250096, "Russia / Ekaterinburg"),
        (250100, "Russia / Satellite Talks"),
        (250111, "Russia / SmokingRoom"),
        (250112, "Radio Amateur Rescue Service"),
        (250116, "Russia / Kazan"),
        (250125, "Russia / Ussuriisk"),
        (250142, "Russia / Kuzbass"),
        (250159, "Russia / Perm"),
        (250163, "Russia / Samara"),
        (250164, "Russia / Saratov Region"),
        (250212, "Russia / Joshkar-Ola (Mari El)"),
        (250233, "Russia / Moscow Bus 233"),
        (250246, "Russia / Ramenskoe"),
        (250250, "Motorola users RF"),
        (250351, "Russia / Chelyabinsk"),
        (250500, "Russia / Rostov-on-Don"),
        (250505, "Russia / Chekhov"),
        (250600, "Russia / Ivanovo"),
        (250601, "Russia / Tarko-Sale / Q1AAG"),
        (250602, "Russia / Tarko-Sale / Q1AAG / Emergency"),
        (250603, "Russia / Moscow / Q1AAA"),
        (250604, "Russia / Moscow / ICS"),
        (250605, "Russia / Radioclub Ekat"),
        (250606, "Russia / Chekhov"),
        (250607, "Russia / Verkhnaya Pyshma"),
        (250608, "Russia / Sochi"),
        (250609, "Russia / Syktyvkar"),
        (250610, "Russia / Vladivostok"),
        (250611, "Russia / Moscow / Q1AAB"),
        (250612, "Russia / Omsk"),
        (250613, "Russia / Dorokhovo"),
        (250614, "Russia / Domodedovo"),
        (250615, "Russia / Podolsk"),
        (250616, "Russia / Rostov Region"),
        (250617, "Russia / Caucasus"),
        (250618, "Russia / Moscow / Tushino"),
        (250619, "Russia / Volgodonsk"),
        (250620, "Russia / Moscow / Q1AAC"),
        (250621, "Russia / Moscow"),
        (250622, "Russia / Krasnoyarsk (1)"),
        (250623, "Russia / Selyatino"),
        (250624, "Russia / Mozhaysk"),
        (250625, "Russia / Krasnogorsk"),
        (250626, "Russia / Narofominsk"),
        (250627, "Russia / Krasnodar"),
        (250628, "Russia / Egorievsk"),
        (250629, "Russia / Orel"),
        (250630, "Russia / Sergiev Posad"),
        (250631, "Russia / Uglich"),
        (250632, "Russia / Syberia and Far East"),
        (250633, "Russia / Ufa"),
        (250634, "Russia / Kurganinsk"),
        (250635, "Russia / Irkutsk, Chita"),
        (250636, "Russia / Sarov"),
        (250637, "Russia / Tver"),
        (250638, "Russia / Crimea"),
        (250639, "Russia / Primorye"),
        (250640, "Russia / Maikop"),
        (250641, "RuDiVo (Russia)"),
        (250642, "Russia / Snezhinsk"),
        (250643, "Russia / Yaroslavl Region"),
        (250644, "Russia / Novosibirsk"),
        (250645, "Russia / Mytischi"),
        (250646, "Russia / Veliky Novgorod"),
        (250647, "Russia / DMR Technical Group"),
        (250648, "Russia / Belgorod"),
        (250649, "Russia / Shakhty"),
        (250650, "Russia / Voronezh"),
        (250651, "Russia / Tyumen"),
        (250652, "Russia / Ulan-Ude"),
        (250653, "Russia / Stupino"),
        (250654, "Russia / Shatura"),
        (250655, "Russia / Obninsk"),
        (250656, "Russia / Altai Region"),
        (250657, "Russia / Balabanovo"),
        (250658, "Russia / Izhevsk"),
        (250659, "Russia / Ryazan"),
        (250660, "Russia / local Q1AAD"),
        (250661, "Russia / Liza Alert Resque Team"),
        (250662, "Russia / Hytera_ru"),
        (250663, "Russia / Zelenograd (Moscow)"),
        (250664, "Russia / News Feed Q1AAE"),
        (250665, "Russia / Ateptsevo"),
        (250666, "Russia / Serpukhov"),
        (250667, "Russia / Smolensk"),
        (250668, "Russia / Nalchik"),
        (250669, "Russia / RoIP"),
        (250700, "Russia / Klimovsk"),
        (250707, "Russia / Sevastopol"),
        (250716, "Russia / Almetevsk"),
        (250775, "Russia / Kaliningrad-2"),
        (250777, "Russia / Kaliningrad"),
        (250800, "WorldWideMobile"),
        (250812, "Russia / Saint Petersburg"),
        (250813, "Russia / SPBR7"),
        (250888, "Russia / Shumerlya"),
        (250907, "JOTA RU"),
        (250916, "Russia / local Q1AAF"),
        (250942, "Russia / Kemerovo"),
        (250980, "Test Lab"),
        (2501917, "Russia / GENTLE HAM'S"),
    };
}
