using System.Text.Json;

namespace Calrivik.Cps.Contacts;

/// <summary>
/// Группы и позывные, которые сервер DMR публикует для DMRConnect: http://адрес/dmrconnect.json
/// вида {"groups":[{"id":2501,"name":"Russia"}],"people":[{"id":2500001,"callsign":"R1ABC"}]}.
/// </summary>
public static class ServerContacts
{
    public const string ListPath = "/dmrconnect.json";

    public sealed record Listing(IReadOnlyList<(uint Id, string Name)> Groups, IReadOnlyList<(uint Id, string Callsign)> People);

    private sealed record Item(uint Id, string? Name, string? Callsign);

    private sealed record Body(List<Item>? Groups, List<Item>? People);

    /// <summary>Список сервера; null, если сервер его не публикует или не ответил.</summary>
    public static async Task<Listing?> GetAsync(string address, HttpClient http)
    {
        // The address is written as in the network settings, a host with an optional port;
        // a full http:// or https:// address is taken as given.
        var url = (address.Contains("://") ? address : "http://" + address).TrimEnd('/') + ListPath;
        try
        {
            using var response = await http.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            var body = JsonSerializer.Deserialize<Body>(await response.Content.ReadAsStringAsync(), JsonSerializerOptions.Web);
            // Group names are cut the same way as BrandMeister's, to the 16 the radio shows.
            return body is null ? null : new Listing(
                (body.Groups ?? []).Select(g => (g.Id, BrandmeisterGroups.ShortName(g.Id, g.Name ?? ""))).ToList(),
                (body.People ?? []).Select(p => (p.Id, (p.Callsign ?? "").Trim())).ToList());
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Дописывает в справочник позывные, которых в нём нет ни по позывному, ни по ID; возвращает, сколько добавлено.</summary>
    public static int AddTo(List<BookEntry> book, IEnumerable<(uint Id, string Callsign)> people)
    {
        var calls = book.Select(e => e.Callsign).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var ids = book.Select(e => e.Id).ToHashSet();
        var added = 0;
        foreach (var (id, callsign) in people)
        {
            // A book that is full takes no more; a repeat within the list itself is dropped.
            if (book.Count >= ContactBook.MaxEntries || !calls.Add(callsign) || !ids.Add(id))
            {
                continue;
            }
            book.Add(new BookEntry { Id = id, Callsign = callsign });
            added++;
        }
        return added;
    }
}
