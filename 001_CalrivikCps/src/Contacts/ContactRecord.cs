/*
 * Holds a contact as the PC keeps it and converts it to and from the radio's Contact, which keeps
 * only the number, type, slot and a name of at most 16 chars. RadioName packs a private contact as
 * its callsign plus the first word of its name. FromRadio splits such a name back, so "X9XX Alex"
 * gives callsign "X9XX" and name "Alex".
 */
using System.Linq;
using Calrivik.Cps.Codeplug;

namespace Calrivik.Cps.Contacts;

/// <summary>Полная запись контакта на ПК. В рацию уходят номер, тип, слот и имя не длиннее 16 знаков.</summary>
public sealed class ContactRecord
{
    public CallType Type { get; set; } = CallType.Private;
    public uint Id { get; set; }
    public string Name { get; set; } = "";
    public string Callsign { get; set; } = "";
    public string City { get; set; } = "";
    public string State { get; set; } = "";
    public string Country { get; set; } = "";
    public string Remarks { get; set; } = "";
    public byte TimeslotOverride { get; set; }
    public string RadioName
    {
        get
        {
            // If Name is empty, FirstOrDefault gives null, the interpolation yields "X9XX " and
            // Trim leaves only the callsign.
            var candidate = Type == CallType.Private && Callsign.Length > 0
                ? $"{Callsign} {Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()}".Trim()
                : Name.Length > 0 ? Name : Callsign;
            return candidate.Length <= 16 ? candidate : candidate[..16];
        }
    }

    /// <summary>Разбирает имя из рации: у абонента первое слово латиницей и с цифрой — позывной, остальное — имя; иначе имя целиком.</summary>
    public static ContactRecord FromRadio(Contact c)
    {
        var record = new ContactRecord { Id = c.Number, Type = c.Type, TimeslotOverride = c.TimeslotOverride };
        var parts = c.Name.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        // The first word counts as a callsign only if it has a digit and is pure ASCII. Otherwise,
        // and for every non-private type, the whole radio name goes to Name.
        if (c.Type == CallType.Private && parts.Length > 0 && parts[0].Any(char.IsDigit)
            && parts[0].All(ch => ch < 128))
        {
            record.Callsign = parts[0];
            record.Name = parts.Length > 1 ? parts[1] : "";
        }
        else
        {
            record.Name = c.Name;
        }
        return record;
    }

    public Contact ToRadio(int index) => new()
    {
        Index = index,
        Name = RadioName,
        Number = Id,
        Type = Type,
        TimeslotOverride = TimeslotOverride,
    };
}
