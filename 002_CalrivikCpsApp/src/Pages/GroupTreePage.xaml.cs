/*
 * Lets the user edit lists of groups whose members are codeplug record numbers, such as talkgroup
 * lists of contacts. A Grouping supplies the labels, limits and delegates for one kind of list,
 * and GroupTreePage uses only those to read and change the codeplug. The tree shows one GroupRow
 * per group with MemberItem children, and a side panel shows the selected group and the records it
 * can still take. Each edit changes the codeplug list first, then rebuilds the affected row with
 * Fill and the panel with SidePanel, so the tree always mirrors the member numbers.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Calrivik.Cps.Codeplug;

namespace Calrivik.Cps.App.Pages;

/// <summary>
/// Describes one kind of grouping for GroupTreePage: its texts, its limits and delegates that reach
/// into CodeplugData, so the page never needs the concrete group type.
/// </summary>
public sealed class Grouping
{
    public required string Title { get; init; }
    public required string Lead { get; init; }
    public required string NewLabel { get; init; }
    public required string DeleteLabel { get; init; }
    public required string NameLabel { get; init; }
    public required string AddTitle { get; init; }
    public required string AddHint { get; init; }
    public required string NewName { get; init; }
    public required string Unit { get; init; }
    public required string GroupIcon { get; init; }
    public required string ItemIcon { get; init; }
    public required int MaxGroups { get; init; }
    public required int MaxMembers { get; init; }

    public required Func<CodeplugData, System.Collections.IList> Groups { get; init; }
    public required Func<object, string> GetName { get; init; }
    public required Action<object, string> SetName { get; init; }
    /// <summary>
    /// Returns the group's live member list; the page adds, removes and swaps numbers in it
    /// directly.
    /// </summary>
    public required Func<object, List<int>> Members { get; init; }

    public required Func<CodeplugData, object> Create { get; init; }
    public required Func<CodeplugData, IEnumerable<int>> Candidates { get; init; }
    /// <summary>
    /// Gives the display name and detail for a member number, or null when the codeplug has no such
    /// record.
    /// </summary>
    public required Func<CodeplugData, int, (string Name, string Detail)?> Describe { get; init; }

    /// <summary>
    /// Runs after a group leaves the codeplug list, so references to it can be cleared. By default
    /// it does nothing.
    /// </summary>
    public Action<CodeplugData, object> Removed { get; init; } = (_, __) => { };

    // Списки групп. До 32 контактов в списке, списков до 76.
    public static readonly Grouping TgLists = new()
    {
        Title = "Списки групп",
        Lead = "Список групп канала: рация принимает все группы из списка, а передаёт в ту, что выбрана. "
             + "Канал получает список в таблице каналов. В списке до 32 контактов, списков до 76.",
        NewLabel = "Новый список", DeleteLabel = "Удалить список",
        NameLabel = "Название списка",
        AddTitle = "Добавить контакты",
        AddHint = "Контакты кодплага, которых ещё нет в этом списке. Обычно это группы. "
                + "Двойной щелчок добавляет, можно выбрать несколько.",
        NewName = "Новый список", Unit = "конт.",
        GroupIcon = "Icon.TgList", ItemIcon = "Icon.Contacts",
        MaxGroups = CodeplugData.MaxTgLists, MaxMembers = CodeplugData.ContactsPerTgList,

        Groups = cp => cp.TgListList,
        GetName = g => ((TgList)g).Name,
        SetName = (g, v) => ((TgList)g).Name = v,
        Members = g => ((TgList)g).Contacts,

        Create = cp => new TgList
        {
            Index = Enumerable.Range(1, CodeplugData.MaxTgLists).First(i => cp.TgListList.All(l => l.Index != i)),
            Name = "Новый список",
        },
        Removed = (cp, g) =>
        {
            // Channels that pointed at the deleted list are reset to 0 rather than left pointing
            // at a missing index.
            foreach (var c in cp.Channels.Where(c => c.TgList == ((TgList)g).Index)) c.TgList = 0;
        },
        Candidates = cp => cp.ContactList.OrderBy(c => c.Type == CallType.Group ? 0 : 1).ThenBy(c => c.Index).Select(c => c.Index),
        Describe = (cp, i) =>
        {
            // Members are contact indexes, not DMR numbers. A stale index yields null, and the
            // page shows it as missing.
            var c = cp.ContactList.FirstOrDefault(c => c.Index == i);
            return c is null ? null : (c.Name,
                (c.Type == CallType.Group ? "группа" : c.Type == CallType.Private ? "абонент" : "все") + " " + c.Number);
        },
    };
}

// A child line of a group: a reference to a codeplug contact, not the contact itself.
public sealed class MemberItem : INotifyPropertyChanged
{
    /// <summary>
    /// Raised only for IsSelected, which the page sets to move the tree selection onto a member.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    public int Number { get; }
    public string Name { get; }
    public string Detail { get; }
    public GroupRow? Group { get; }
    /// <summary>
    /// Candidate items in the side list are built with a null Group; only tree children carry their
    /// row.
    /// </summary>
    bool selected;
    public bool IsSelected { get => selected; set { selected = value; Changed(); } }
    public bool IsExpanded { get; set; }

    public MemberItem(int number, string name, string detail, GroupRow? group)
    {
        Number = number;
        Name = name;
        Detail = detail;
        Group = group;
    }

    void Changed([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public partial class GroupTreePage : UserControl, IPage
{
    /// <summary>
    /// The grouping is fixed for the page's lifetime; rows are rebuilt from it on every Refresh.
    /// </summary>
    readonly Grouping grouping;
    readonly ObservableCollection<GroupRow> rows = [];
    List<MemberItem> candidates = [];
    /// <summary>
    /// The row the side panel was last built for, so OnSelected can skip rebuilding when the row
    /// has not changed.
    /// </summary>
    GroupRow? shown;

    public GroupTreePage(MainWindow window, Grouping grouping)
    {
        this.grouping = grouping;
        InitializeComponent();
        // Copies the grouping's icons under fixed keys, so the page's templates can use the same
        // keys for any grouping.
        Resources["GroupIcon"] = FindResource(grouping.GroupIcon);
        Resources["ItemIcon"] = FindResource(grouping.ItemIcon);
        TitleText.Text = grouping.Title;
        LeadText.Text = grouping.Lead;
        NewText.Text = grouping.NewLabel;
        DeleteText.Text = grouping.DeleteLabel;
        NameLabel.Text = grouping.NameLabel;
        AddTitle.Text = grouping.AddTitle;
        AddHint.Text = grouping.AddHint;
        Tree.ItemsSource = rows;
    }

    void OnCreateGroup(object sender, RoutedEventArgs e)
    {
        // A new group contact is always added to the selected group, so the command does nothing
        // when no group is selected.
        if (Current is null || Session.Current.Codeplug is not { } cp) return;

        // NumberStyles.None accepts digits only, with no sign, spaces or separators, so "+25" and
        // "2 501" are rejected; 0 and values above MaxDmrId are rejected as well.
        if (!uint.TryParse(NewNumber.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number == 0 || number > CodeplugData.MaxDmrId)
        {
            Message.Show(Window.GetWindow(this), "Номер группы", "Число от 1 до 16777215, например 2501.", MessageKind.Warning);
            NewNumber.Focus();
            return;
        }

        // An existing group contact with the same number is reused, so typing 2501 twice never
        // creates two contacts.
        var contact = cp.ContactList.FirstOrDefault(c => c.Number == number && c.Type == CallType.Group);
        if (contact is null)
        {
            // Reference is still 1..1024
            var slot = Enumerable.Range(1, CodeplugData.MaxContacts).FirstOrDefault(i => cp.ContactList.All(c => c.Index != i));
            // FirstOrDefault gives 0 when every index is taken, and 0 is never a valid index.
            if (slot == 0)
            {
                Message.Show(Window.GetWindow(this), "Места нет", "В рации до 1024 контактов.", MessageKind.Warning);
                return;
            }
            var name = NewName.Text.Trim();
            contact = new Contact { Index = slot, Name = name.Length > 0 ? name : $"TG {number}", Number = number, Type = CallType.Group };
            cp.ContactList.Add(contact);
        }

        // Only Number is used from this item; Fill rebuilds the displayed name from the codeplug.
        AddMembers([new MemberItem(contact.Index, contact.Name, "", null)]);
        NewNumber.Text = NewName.Text = "";
        NewNumber.Focus();
    }

    /// <summary>
    /// Selecting a member counts as selecting its group, so group commands also work from a child
    /// line.
    /// </summary>
    GroupRow? Current => (Tree.SelectedItem as GroupRow) ?? (Tree.SelectedItem as MemberItem)?.Group;

    // ----- rows -----

    public void Refresh()
    {
        var cp = Session.Current.Codeplug;
        IsEnabled = cp is not null;

        // Keeps the selected group's model and the expanded models across the rebuild. When
        // nothing was selected, for example on first load, every row starts expanded.
        var keep = Current?.Model;
        var expanded = rows.Where(r => r.IsExpanded).Select(r => r.Model).ToHashSet();
        rows.Clear();
        if (cp is null) { Side.DataContext = null; return; }

        foreach (var model in grouping.Groups(cp))
        {
            var row = new GroupRow(grouping, model) { IsExpanded = expanded.Contains(model) || keep is null };
            Fill(row);
            rows.Add(row);
        }

        // Reselects the same model if it still exists, otherwise the first row.
        var current = rows.FirstOrDefault(r => r.Model == keep) ?? rows.FirstOrDefault();
        if (current is not null) current.IsSelected = true;
        SidePanel();
    }

    MemberItem Item(int number, GroupRow group)
    {
        var found = Session.Current.Codeplug is { } cp ? grouping.Describe(cp, number) : null;
        if (found is not { } value)
            return new MemberItem(number, $"№ {number}", "в кодплаге такого нет", group);
        return new MemberItem(number, value.Name, value.Detail, group);
    }

    void Fill(GroupRow row)
    {
        row.Items.Clear();
        foreach (var number in row.Members)
            row.Items.Add(Item(number, row));
        // Items are rebuilt in Members order, so an item's position equals its member's position;
        // Move and RemoveSelected rely on this.
        row.Refresh();
    }

    // ----- panel -----

    void SidePanel()
    {
        var current = Current;
        Side.DataContext = current;
        Side.IsEnabled = current is not null;
        var cp = Session.Current.Codeplug;
        Count.Text = current is null ? "Создайте кнопкой «" + grouping.NewLabel + "»" : $"{current.Members.Count} из {grouping.MaxMembers}";

        // Candidates are the grouping's records minus the current members, so anything already in
        // the group never appears in the add list.
        candidates = cp is not null && current is not null
            ? grouping.Candidates(cp).Where(c => !current.Members.Contains(c)).Select(c => Item(c, null!)).ToList()
            : [];
        ApplyFilter();
    }

    void ApplyFilter()
    {
        var text = Filter.Text.Trim();
        // An empty filter shows the whole candidate list; otherwise a case-insensitive match on
        // name or detail, e.g. "25" matches the detail "группа 2501".
        AllList.ItemsSource = text.Length == 0
            ? candidates
            : candidates.Where(c => c.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                                 || c.Detail.Contains(text, StringComparison.CurrentCultureIgnoreCase)).ToList();
    }

    void OnFilter(object sender, TextChangedEventArgs e) => ApplyFilter();

    // changing selection re-fills the side lists, so refill only when the row really changed
    void OnSelected(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (!ReferenceEquals(Current, shown)) { shown = Current; SidePanel(); }
    }

    // ----- commands -----

    void OnAdd(object sender, RoutedEventArgs e)
    {
        // The MaxGroups limit is enforced here without a message; the button just does nothing at
        // the limit.
        if (Session.Current.Codeplug is not { } cp
            || grouping.Groups(cp).Count >= grouping.MaxGroups) return;

        var model = grouping.Create(cp);
        grouping.Groups(cp).Add(model);
        var row = new GroupRow(grouping, model) { IsExpanded = true };
        rows.Add(row);
        // The new group is selected and its name text selected, so the user can type a name
        // straight away.
        row.IsSelected = true;
        NameBox.Focus();
        NameBox.SelectAll();
    }

    void OnDelete(object sender, RoutedEventArgs e)
    {
        if (Current is not { } current) return;
        // Confirmation is asked only for a group that has members; an empty one is deleted at
        // once.
        if (current.Members.Count > 0 && !Message.Ask(Window.GetWindow(this),
            grouping.DeleteLabel + " «" + current.Name + "»?", "То, что в нём было, останется в кодплаге, пропадёт только эта группировка.", "Удалить", "Отмена"))
            return;

        var was = rows.IndexOf(current);
        if (Session.Current.Codeplug is { } cp)
        {
            grouping.Groups(cp).Remove(current.Model);
            // Removed runs after the group leaves the list, e.g. clearing channel references to a
            // deleted talkgroup list.
            grouping.Removed(cp, current.Model);
        }
        rows.Remove(current);
        // Selects the row now at the same position, or the last one: deleting the third of three
        // rows selects the new second row.
        if (rows.Count > 0) rows[Math.Min(was, rows.Count - 1)].IsSelected = true;
        else { shown = null; SidePanel(); }
    }

    void AddMembers(IEnumerable<MemberItem> items)
    {
        if (Current is not { } current) return;
        // Snapshots the items first, since they may come from the side list's live selection.
        // Duplicates are skipped, and items past MaxMembers are dropped without notice.
        foreach (var item in items.ToList())
            if (current.Members.Count < grouping.MaxMembers && !current.Members.Contains(item.Number))
                current.Members.Add(item.Number);
        Fill(current);
        current.IsExpanded = true;
        // Rebuilding the panel takes the added records out of the candidate list and updates the
        // count.
        SidePanel();
    }

    void OnAddTo(object sender, RoutedEventArgs e) => AddMembers(AllList.SelectedItems.Cast<MemberItem>());

    void OnAllDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (AllList.SelectedItem is MemberItem item) AddMembers([item]);
    }

    void RemoveSelected()
    {
        if (Tree.SelectedItem is not MemberItem item || item.Group is not { } group) return;
        // Members holds no duplicates, because AddMembers skips them, so IndexOf finds exactly the
        // selected member.
        var was = group.Members.IndexOf(item.Number);
        group.Members.RemoveAt(was);
        Fill(group);
        // Selects the member now at the same position, e.g. removing 12 from [5, 9, 12] selects 9.
        // When the group becomes empty, the group row itself is selected.
        if (group.Items.Count > 0) group.Items[Math.Min(was, group.Items.Count - 1)].IsSelected = true;
        else group.IsSelected = true;
        SidePanel();
    }

    void OnRemoveFrom(object sender, RoutedEventArgs e) => RemoveSelected();

    void OnTreeKey(object sender, KeyEventArgs e)
    {
        // Delete takes the selected member out of its group.
        if (e.Key == Key.Delete) { RemoveSelected(); e.Handled = true; }
    }

    void Move(int step)
    {
        if (Tree.SelectedItem is not MemberItem item || item.Group is not { } group) return;
        var list = group.Members;
        var was = list.IndexOf(item.Number);
        var now = was + step;
        // Moving past either end does nothing, e.g. Move(-1) on the first member.
        if (was < 0 || now < 0 || now >= list.Count) return;
        (list[was], list[now]) = (list[now], list[was]);
        Fill(group);
        // After Fill the moved member sits at the new position, so selecting that index keeps the
        // selection on it.
        group.Items[now].IsSelected = true;
    }

    void OnUp(object sender, RoutedEventArgs e) => Move(-1);
    void OnDown(object sender, RoutedEventArgs e) => Move(1);
}
