using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Calrivik.Cps.Codeplug;

namespace Calrivik.Cps.App;

// Gives screen readers a name and help text for controls that have none:
// a button is named by its caption, a field by its grid column or the label
// beside it. A control that already has a name keeps its own.
internal static class A11y
{
    public static void Register()
    {
        // Named once the control is laid out, when its labels are in place.
        foreach (var type in new[]
        {
            typeof(ButtonBase), typeof(TextBox), typeof(ComboBox), typeof(PasswordBox)
        })
            EventManager.RegisterClassHandler(type, FrameworkElement.SizeChangedEvent,
                new SizeChangedEventHandler((s, _) => Name(s)));
        // Enter or Space starts editing the current cell and focuses its editor.
        EventManager.RegisterClassHandler(typeof(DataGrid), UIElement.PreviewKeyDownEvent, new KeyEventHandler(GridKey));
        EventManager.RegisterClassHandler(typeof(DataGrid), FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler((s, _) =>
            {
                // Help text is set only when the grid has none, so a grid's own text is never
                // overwritten, and read-only grids get no editing hint.
                if (s is DataGrid grid && string.IsNullOrEmpty(grid.GetValue(AutomationProperties.HelpTextProperty)?.ToString())
                    && !grid.IsReadOnly)
                    grid.SetValue(AutomationProperties.HelpTextProperty, "Enter или пробел - изменить ячейку, Escape - отменить");
            }));
    }

    private static void GridKey(object sender, KeyEventArgs e)
    {
        // Keys typed inside an editor already open belong to that editor; only Enter or Space with
        // no modifier on an editable cell of a real row starts an edit here.
        if (sender is not DataGrid grid || grid.IsReadOnly
            || (e.Key != Key.Enter && e.Key != Key.Space)
            || Keyboard.Modifiers != ModifierKeys.None
            || e.OriginalSource is TextBox || e.OriginalSource is ComboBox
            || grid.CurrentCell.Column is not { IsReadOnly: false } column
            || grid.CurrentItem is null)
            return;
        if (grid.BeginEdit())
        {
            // Marked handled only when the edit actually began, so otherwise the grid's own Enter
            // still moves to the next row.
            e.Handled = true;
            // The editor exists only once the edit has started.
            grid.Dispatcher.BeginInvoke(() =>
            {
                // Input priority runs after the edit has created the cell's editor but before
                // further keystrokes are processed.
                var content = column.GetCellContent(grid.CurrentItem);
                if (content is ComboBox combo) { combo.Focus(); combo.IsDropDownOpen = true; }
                else if (content is TextBox box) { box.Focus(); box.SelectAll(); }
            }, DispatcherPriority.Input);
        }
    }

    private static void Name(object sender)
    {
        // Scroll bar parts inside templates are skipped so their arrows and thumbs get no borrowed
        // names.
        if (sender is not FrameworkElement el || el.TemplatedParent is ScrollBar)
            return;
        var tooltip = el.ToolTip as string;
        if (string.IsNullOrEmpty(el.GetValue(AutomationProperties.NameProperty)?.ToString()))
        {
            // Buttons prefer their caption and then their tooltip; fields prefer a column header
            // or nearby label, because a field's tooltip reads better as help text.
            string? name = el is ButtonBase b ? TextInside(b) ?? tooltip ?? LabelBefore(el) : ColumnOf(el) ?? LabelBefore(el) ?? tooltip;
            if (!string.IsNullOrWhiteSpace(name))
                el.SetValue(AutomationProperties.NameProperty, name.Trim());
        }
        // The tooltip becomes help text only when it adds something beyond the name just set.
        if (tooltip != null
            && string.IsNullOrEmpty(el.GetValue(AutomationProperties.HelpTextProperty)?.ToString())
            && tooltip != el.GetValue(AutomationProperties.NameProperty)?.ToString())
            el.SetValue(AutomationProperties.HelpTextProperty, tooltip);
    }

    // A button's caption: its string content, or else the visible TextBlocks
    // inside its content, in the order they appear. A single character does
    // not count as a caption.
    private static string? TextInside(ButtonBase b)
    {
        // A one-character caption such as a symbol is not used as a name.
        if (b.Content is string s) return s.Trim().Length > 1 ? s : null;
        var parts = new List<string>();
        if (b.Content is DependencyObject root) Collect(root, parts);
        var text = string.Join(" ", parts).Trim();
        return text.Length > 1 ? text : null;
    }

    private static void Collect(DependencyObject node, List<string> parts)
    {
        if (node is TextBlock t)
        {
            if (t.Visibility == Visibility.Visible && !string.IsNullOrWhiteSpace(t.Text))
                parts.Add(t.Text);
            return;
        }
        foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
            Collect(child, parts);
    }

    // Inside a grid cell, the column header names the field.
    private static string? ColumnOf(DependencyObject el)
    {
        for (var p = VisualTreeHelper.GetParent(el); p != null; p = VisualTreeHelper.GetParent(p))
            if (p is DataGridCell cell)
                return cell.Column?.Header as string;
        return null;
    }

    // A TextBlock before the field, or a panel that starts with one,
    // looking up three containers at most.
    private static string? LabelBefore(FrameworkElement el)
    {
        DependencyObject node = el;
        for (var depth = 0; depth < 3; depth++)
        {
            if (VisualTreeHelper.GetParent(node) is not { } parent)
                return null;
            if (parent is Panel panel)
                for (var i = panel.Children.IndexOf(node as UIElement) - 1; i >= 0; i--)
                {
                    if (panel.Children[i] is TextBlock t && t.Visibility == Visibility.Visible
                        && !string.IsNullOrWhiteSpace(t.Text))
                        return t.Text;
                if (panel.Children[i] is Panel { Children.Count: > 0 } row
                    && row.Children[0] is TextBlock first && !string.IsNullOrWhiteSpace(first.Text))
                    return first.Text;
                }
            // Moving up one container lets a field wrapped in its own panel still find the label
            // beside that panel; IndexOf returns -1 when the node is not a direct child, and the
            // loop then does nothing.
            node = parent;
        }
        return null;
    }
}

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // One stray exception must not close the program: the window stays
        // and the operator is told.
        DispatcherUnhandledException += (_, args) =>
        {
            // Handled before anything else so the dispatcher keeps running even if no window
            // exists yet to show the message.
            args.Handled = true;
            if (MainWindow is { } owner)
                Message.Show(owner, "Что-то пошло не так",
                    args.Exception.Message + "\n\nПрограмма продолжает работать. Если повторяется, пришлите этот текст в группу @example_support.", MessageKind.Error);
        };
        // Screenshot mode renders and quits before any window, theme following or accessibility
        // hooks are set up.
        if (e.Args.Length >= 2 && e.Args[0] == "--screenshots")
        {
            // --screenshots <folder> [dark]: renders the screens and quits.
            Theme.Apply(this, e.Args.Length > 2 && e.Args[2] == "dark");
            // A failure is written to stderr and ends the run with code 1; no window may exist yet
            // to show it, and nothing else would end the process.
            try { Screenshots.Render(e.Args[1]); }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); Shutdown(1); return; }
            Shutdown();
            return;
        }
        Theme.Follow(this);
        // Registered before the first window is created, so every control in it gets named as it
        // is laid out.
        A11y.Register();
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
    }
}

// Network logos: 32x32 pictures in 16-bit colour (5-6-5), converted from
// image files and drawn back as bitmaps.
internal static class LogoPicture
{
    public static ushort[] FromFile(string path)
    {
        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file is not held open after this
        // method returns.
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(path);
        bitmap.EndInit();
        // Scaled to fit the 32x32 frame, keeping its proportions, and centred.
        var scale = 32.0 / Math.Max(bitmap.PixelWidth, bitmap.PixelHeight);
        var fit = new System.Windows.Size(bitmap.PixelWidth * scale, bitmap.PixelHeight * scale);
        var visual = new System.Windows.Media.DrawingVisual();
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(visual, System.Windows.Media.BitmapScalingMode.HighQuality);
        using (var dc = visual.RenderOpen())
            dc.DrawImage(bitmap, new System.Windows.Rect((NetworkLogos.Size - fit.Width) / 2, (NetworkLogos.Size - fit.Height) / 2, fit.Width, fit.Height));
        var bitmap32 = new System.Windows.Media.Imaging.RenderTargetBitmap(NetworkLogos.Size, NetworkLogos.Size, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap32.Render(visual);
        var pixels = new byte[NetworkLogos.Pixels * 4];
        bitmap32.CopyPixels(pixels, NetworkLogos.Size * 4, 0);
        // Pbgra32 is premultiplied BGRA: undo the premultiplication and
        // reorder to RGBA.
        var rgba = new byte[pixels.Length];
        for (var i = 0; i < NetworkLogos.Pixels; i++)
        {
            var alpha = pixels[i * 4 + 3];
            rgba[i * 4] = Unmultiply(pixels[i * 4 + 2], alpha);
            rgba[i * 4 + 1] = Unmultiply(pixels[i * 4 + 1], alpha);
            rgba[i * 4 + 2] = Unmultiply(pixels[i * 4], alpha);
            rgba[i * 4 + 3] = alpha;
        }
        return NetworkLogos.FromRgba(rgba);
    }

    // A logo drawn as a bitmap; pixels in the transparent colour stay transparent.
    public static System.Windows.Media.Imaging.BitmapSource ToBitmap(ushort[] logo)
    {
        var pixels = new byte[NetworkLogos.Pixels * 4];
        for (var i = 0; i < NetworkLogos.Pixels; i++)
        {
            var value = logo[i];
            // 0xF81F is full red plus full blue in 5-6-5; such pixels keep the all-zero bytes of
            // the array, which read as fully transparent in Bgra32.
            if (value == NetworkLogos.Transparent) continue;          // left transparent
            // Each 5-bit or 6-bit field is widened to 0..255, so full intensity stays 255: red 31
            // gives 31*255/31 = 255, green 32 gives 32*255/63 = 129.
            pixels[i * 4] = (byte)((value & 0x1F) * 255 / 31);          // B
            pixels[i * 4 + 1] = (byte)((value >> 5 & 0x3F) * 255 / 63); // G
            pixels[i * 4 + 2] = (byte)((value >> 11) * 255 / 31);       // R
            pixels[i * 4 + 3] = 255;
        }
        var result = System.Windows.Media.Imaging.BitmapSource.Create(NetworkLogos.Size, NetworkLogos.Size,
            96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, NetworkLogos.Size * 4);
        // Frozen so the bitmap can be shared, including with other threads, and cannot be changed
        // afterwards.
        result.Freeze();
        return result;
    }

    private static byte Unmultiply(byte c, byte a) =>
        a == 0 ? (byte)0 : (byte)Math.Min(255, c * 255 / a);
}
