/*
 * Builds and shows the program's own modal message boxes in code, with no XAML. Show, both Ask
 * overloads, AskText and Preview all go through Build. Build assembles a borderless, transparent
 * window holding a shadowed card: an icon, a heading, the body text, an optional text box or
 * scrolling list, and a row of buttons. The caller then sets the owner and calls ShowDialog. The
 * answer comes back through the chosen callback, which Build wires only to the yes button and
 * which sets a local flag. Colours are resource references such as Ink, Muted, Surface and Line,
 * so the box follows the application's current resources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Calrivik.Cps.App.Controls;

namespace Calrivik.Cps.App;

/// Message boxes the program itself draws: its own colours, shadow and buttons.
public static class Message
{
    // Nothing to answer: a single button.
    public static void Show(Window? owner, string title, string text, MessageKind kind = MessageKind.Info)
        => Run(owner, title, text, kind, "Понятно", null);

    // No, the form closing or the Escape key all cancel.
    public static bool Ask(Window? owner, string title, string text, string yes, string no = "Отмена")
        => Run(owner, title, text, MessageKind.Question, yes, no);

    // With a list to scan before agreeing.
    public static bool Ask(Window? owner, string title, string text, string yes, string no,
        string? listTitle, string? list)
        => Run(owner, title, text, MessageKind.Question, yes, no, listTitle, list);

    /// <summary>
    /// Returns true only when the yes button was pressed; closing the window any other way leaves
    /// answeredYes false.
    /// </summary>
    static bool Run(Window? owner, string title, string text, MessageKind kind, string yes,
        string? no, string? listTitle = null, string? list = null)
    {
        var answeredYes = false;
        // The callback runs before the window closes, so answeredYes is already set when ShowDialog
        // returns.
        var w = Build(title, text, kind, yes, no, listTitle, list, () => answeredYes = true);
        // Setting Owner before ShowDialog is what lets the CenterOwner startup location centre the
        // box over the calling window.
        w.Owner = owner;
        w.ShowDialog();
        return answeredYes;
    }

    /// A message box asking for a line of text; null when it is cancelled.
    public static string? AskText(Window? owner, string title, string text, string yes,
        string initial = "")
    {
        // ok becomes true only through the yes button's callback; the cancel button, Escape or
        // closing the window leave it false, and AskText then returns null.
        var ok = false;
        var input = new TextBox
        {
            Text = initial,
            Margin = new Thickness(0, 14, 0, 0),
            Padding = new Thickness(10, 7, 10, 7),
            FontSize = 14,
        };
        // The text box is handed to Build so it sits under the body text inside the same card.
        var w = Build(title, text, MessageKind.Question, yes, "Отмена", null, null,
            chosen: () =>
            {
                ok = true;
            }, input: input);
        w.Owner = owner;
        // Focus and selection wait for Loaded because the text box is not in a shown window until
        // then. Selecting all means typing replaces the initial value at once.
        w.Loaded += (_, _) =>
        {
            input.Focus();
            input.SelectAll();
        };
        w.ShowDialog();
        // The answer is trimmed, so "  abc " comes back as "abc", and an entry of only spaces
        // comes back as an empty string rather than null.
        return ok ? input.Text.Trim() : null;
    }

    // The window as built, without showing it.
    internal static Window Preview(string title, string text, string yes, string no,
        string? listTitle = null, string? list = null)
        => Build(title, text, MessageKind.Question, yes, no, listTitle, list, () => { });

    /// A list of changes into the box, line by line: headings bolded, the bulleted
    /// lines and the closing "И ещё" line left normal.
    internal static void FillChanges(TextBlock target, string text)
    {
        // Clearing first lets the same TextBlock be refilled without stacking old runs under the
        // new ones.
        target.Inlines.Clear();
        foreach (var (part, i) in text.Split('\n').Select((x, i) => (x, i)))
        {
            // Ordinal comparison. "Каналы" is bold, while "• 5 канал", "И ещё 3" and an empty line
            // stay normal.
            var bold = part.Length > 0 && part[0] != '•'
                && !part.StartsWith("И ещё", StringComparison.Ordinal);
            target.Inlines.Add(new Run(part) { FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal });
            // A LineBreak follows every line but the last, so "a\nb" gives run, break, run, with
            // no trailing blank line.
            if (i < text.Split('\n').Length - 1)
                target.Inlines.Add(new LineBreak());
        }
    }

    static Window Build(string title, string text, MessageKind kind, string yes,
        string? no, string? listTitle, string? list, System.Action chosen, TextBox? input = null)
    {
        // With no window style, transparency allowed and a transparent background, only the
        // rounded card and its shadow show. The height follows the content; the width is fixed at
        // 460, or 560 when a list is shown.
        var w = new Window
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.Height,
            Width = string.IsNullOrEmpty(list) ? 460 : 560,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            FontFamily = (FontFamily)Application.Current.FindResource("Golos"),
            Title = title,
        };

        // Warning and Error share one shape, Question gets the info shape, and Info or any other
        // value gets the ok shape. The colour is chosen separately below, so Error differs from
        // Warning only by its brush.
        var icon = new Icon
        {
            Data = (System.Windows.Media.Geometry)Application.Current.FindResource(kind switch
            {
                MessageKind.Warning or MessageKind.Error => "Icon.Warn",
                MessageKind.Question => "Icon.Info",
                _ => "Icon.Ok",
            }),
            Width = 22, Height = 22,
            Margin = new Thickness(0, 2, 14, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        icon.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty,
            kind switch { MessageKind.Warning => "Warn", MessageKind.Error => "Danger", _ => "Accent" });

        var heading = new TextBlock
        {
            Text = title,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        heading.SetResourceReference(TextBlock.ForegroundProperty, "Ink");

        var body = new TextBlock
        {
            Text = text,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            LineHeight = 21,
        };
        body.SetResourceReference(TextBlock.ForegroundProperty, "Muted");

        // Heading, body, the optional text box, then the optional list heading and scroller stack
        // downward in this order.
        var words = new StackPanel();
        words.Children.Add(heading);
        words.Children.Add(body);
        if (input is not null)
            words.Children.Add(input);

        if (!string.IsNullOrEmpty(list))
        {
            var head = new TextBlock
            {
                Text = listTitle,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 16, 0, 6),
            };
            head.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
            var rows = new TextBlock { FontSize = 13.5, TextWrapping = TextWrapping.Wrap, LineHeight = 20 };
            FillChanges(rows, list);
            rows.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
            // The list scrolls once it is taller than the work area minus 360, but never below
            // 160. A 1040-high work area gives 680; a 480-high one gives 160.
            var box = new ScrollViewer
            {
                Content = rows,
                MaxHeight = System.Math.Max(160, SystemParameters.WorkArea.Height - 360),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(0, 0, 6, 0),
            };
            words.Children.Add(head);
            words.Children.Add(box);
        }

        // The icon is docked left and added first, so words, as the last child, fills the
        // remaining width.
        var row = new DockPanel();
        icon.SetValue(DockPanel.DockProperty, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(words);

        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 22, 0, 0),
        };
        // Without a no text there is only the yes button. It also becomes the cancel button below,
        // so Escape still reaches a button.
        if (no is not null)
        {
            var noButton = new Button { Content = no, Margin = new Thickness(0, 0, 8, 0), IsCancel = true, MinWidth = 96 };
            noButton.Click += (_, _) => w.Close();
            buttons.Children.Add(noButton);
        }
        var yesButton = new Button { Content = yes, IsDefault = true, MinWidth = 96,
            Style = (Style)Application.Current.FindResource("Primary") };
        // Only this handler calls chosen. The no button and any other way of closing go straight
        // to Close.
        yesButton.Click += (_, _) => { chosen(); w.Close(); };
        if (no is null) yesButton.IsCancel = true;
        buttons.Children.Add(yesButton);

        var panel = new StackPanel();
        panel.Children.Add(row);
        panel.Children.Add(buttons);

        var card = new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(24, 22, 24, 20),
            Margin = new Thickness(16),
            Child = panel,
            Effect = new DropShadowEffect
            {
                BlurRadius = 24, ShadowDepth = 4, Opacity = 0.22, Color = Colors.Black,
            },
        };
        card.SetResourceReference(Border.BackgroundProperty, "Surface");
        card.SetResourceReference(Border.BorderBrushProperty, "Line");
        w.Content = card;

        // There is no title bar, so pressing anywhere on the box drags it; DragMove needs the left
        // button down, which this event ensures.
        w.MouseLeftButtonDown += (_, _) => w.DragMove();
        return w;
    }
}

/// <summary>
/// Build uses this to choose the icon's shape and colour; Run's Ask callers and AskText always pass
/// Question.
/// </summary>
public enum MessageKind
{
    Info = 0,
    Warning = 1,
    Error = 2,
    Question = 3
}
