namespace Calrivik.Cps.Contacts;

/// <summary>База абонентов DMR с radioid.net: user.csv скачивается в кэш программы.</summary>
public static class RadioIdFeed
{
    public const string Url = "https://radioid.net/static/user.csv";

    /// <summary>
    /// The timeout covers only the wait for the reply headers; the body of the large file is
    /// read for as long as it keeps coming.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static string CacheDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalrivikCPS", "radioid");

    /// <summary>Путь к скачанному user.csv. Без сети — исключение с объяснением по-русски.</summary>
    public static async Task<string> GetAsync(IProgress<double> progress)
    {
        var path = Path.Combine(CacheDir, "user.csv");
        Directory.CreateDirectory(CacheDir);
        try
        {
            using var response = await Http.GetAsync(Url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? 0;
            // The download goes to a side file, so a broken one never replaces the last good copy.
            await using (var body = await response.Content.ReadAsStreamAsync())
            await using (var file = File.Create(path + ".part"))
            {
                var chunk = new byte[64 * 1024];
                int read;
                while ((read = await body.ReadAsync(chunk)) > 0)
                {
                    await file.WriteAsync(chunk.AsMemory(0, read));
                    if (total > 0) progress.Report((double)file.Length / total);
                }
            }
            File.Move(path + ".part", path, overwrite: true);
            return path;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            throw new IOException("База RadioID не скачалась: " + e.Message +
                "\n\nПроверьте подключение к интернету или скачайте user.csv с radioid.net сами и откройте его кнопкой «Импорт».", e);
        }
    }
}
