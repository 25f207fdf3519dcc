using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Calrivik.Cps.Codeplug;

namespace Calrivik.Cps.App;

/// <summary>Снимки экрана в PNG: главное окно на каждой странице с образцом кодплага и окно вопроса.</summary>
public static class Screenshots
{
    public static void Render(string folder)
    {
        Directory.CreateDirectory(folder);
        // Blank 0xFF regions read as an erased codeplug with factory keys, which the sample then fills.
        var image = new Codeplug.Image();
        foreach (var region in Codeplug.Image.All)
            image.Set(region, Enumerable.Repeat((byte)0xFF, region.Length).ToArray(), false);
        Session.Current.Load(image, "образец", null);
        SampleCodeplug.Fill(Session.Current.Codeplug!);
        Session.Current.Book.AddRange(SampleCodeplug.Book);

        var window = new MainWindow();
        window.StopWatching();
        // Raises Loaded once the window listens, so its buttons show as they do with data.
        Session.Current.Replaced("образец");
        foreach (var item in window.Nav.Children.OfType<RadioButton>())
        {
            item.IsChecked = true;
            Save(window, Path.Combine(folder, $"{item.Tag}.png"));
        }
        Save(Message.Preview("Вышла CPS 1.5.0",
            "У вас CPS 1.4.0. Скачать новую с firmware-updates.example и поставить? " +
            "Программа закроется, установщик заменит её, кодплаги и настройки останутся.",
            "Скачать и поставить", "Позже", "Что нового", "CPS 1.5.0\n• Тёмная тема\n• Снимки экрана"),
            Path.Combine(folder, "Message.png"));
    }

    /// <summary>The window is shown off screen, so layout and bindings are done before the picture.</summary>
    static void Save(Window w, string path)
    {
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        w.Left = -30000;
        w.ShowInTaskbar = false;
        w.Show();
        w.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
        var bitmap = new RenderTargetBitmap((int)w.ActualWidth, (int)w.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(w);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(path);
        png.Save(file);
    }
}
