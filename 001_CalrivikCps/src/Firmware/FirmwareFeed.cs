using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Calrivik.Cps.Firmware;

public sealed record FeedFile(
    [property: JsonPropertyName("name")]   string Name,
    [property: JsonPropertyName("url")]    string Url,
    [property: JsonPropertyName("size")]   long Size,
    [property: JsonPropertyName("sha256")] string Sha256);

public sealed record Feed(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("files")] List<FeedFile> Files,
    [property: JsonPropertyName("notes")] string Notes)
{
    [JsonPropertyName("history")] public List<FeedRelease>? History { get; init; }
}

public sealed record FeedRelease(
    [property: JsonPropertyName("version")]  string Version,
    [property: JsonPropertyName("date")]     string Date,
    [property: JsonPropertyName("firmware")] List<string>? Firmware,
    [property: JsonPropertyName("cps")]      List<string>? Cps)
{
    [JsonPropertyName("radio")] public string? Radio { get; init; }
}

public static class FirmwareFeed
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    const string LatestPath = "/uv380/latest.json";

    // Общего тайм-аута нет: большой образ на медленном канале может идти долго,
    // зависание соединения ловится по тишине (Stall)
    static readonly HttpClient Files = new() { Timeout = Timeout.InfiniteTimeSpan };
    // Ожидание заголовков и каждого чанка ограничено: двадцать секунд тишины считаются обрывом,
    // и загрузка повторяется с того же места
    static readonly TimeSpan Stall = TimeSpan.FromSeconds(20);
    const int Attempts = 4;

    public static string CacheDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CalrivikCPS", "firmware");

    static string CachedFeedPath => Path.Combine(CacheDir, "latest.json");

    /// <summary>Образы продолжают скачиваться с того места, где оборвались</summary>
    static async Task<byte[]> FetchAsync(FeedFile f, CancellationToken cancel)
    {
        // Relative URLs from the list are joined to Site; anything starting with "http" is used as
        // given.
        var url = f.Url.StartsWith("http", StringComparison.Ordinal) ? f.Url : Site + f.Url;
        using var got = new MemoryStream();
        // One 64 KB buffer is reused across attempts; only the first read bytes of each pass are
        // copied into got.
        var chunk = new byte[64 * 1024];
        var attempt = 1;
        while (true)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                // Resume asks only for the tail from the current length; on the first attempt no
                // Range header is sent, so the server returns the whole file.
                if (got.Length > 0) request.Headers.Range = new RangeHeaderValue(got.Length, null);
                // This timer covers only the wait for headers; each chunk below gets its own fresh
                // Stall window, so a long but steady download never times out.
                using var waitHeaders = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                waitHeaders.CancelAfter(Stall);
                using var response = await Files.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, waitHeaders.Token);
                response.EnsureSuccessStatusCode();
                // Сервер не умеет с докачкой и отдал файл целиком, а не хвост: начинать заново
                if (got.Length > 0 && response.StatusCode != System.Net.HttpStatusCode.PartialContent)
                    got.SetLength(0);
                using var body = await response.Content.ReadAsStreamAsync(cancel);
                while (true)
                {
                    // Ожидание отдельного чанка ограничено тишиной
                    using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                    wait.CancelAfter(Stall);
                    var read = await body.ReadAsync(chunk, wait.Token);
                    // A zero read marks the end of the body; the size and hash are checked by the
                    // caller, not here, so a short body returns normally.
                    if (read == 0) return got.ToArray();
                    got.Write(chunk, 0, read);
                }
            }
            catch (Exception ex) when ((ex is OperationCanceledException or
                HttpRequestException or IOException) && !cancel.IsCancellationRequested && attempt < Attempts)
            {
                // Обрыв сети или залипшее соединение: следующая попытка докачивает с того же места
            }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
            {
                // Reached when Stall fired on the last allowed attempt; a cancellation requested
                // by the caller skips both filters and propagates as is.
                throw new TimeoutException(
                    f.Name + ": сайт перестал отвечать, получено " + got.Length / 1024 +
                    " КБ из " + f.Size / 1024);
            }
            // A failed attempt that the filter above let through lands here; the next pass sends a
            // Range request from got.Length, so bytes already received are kept.
            attempt++;
        }
    }

    /// <summary>Последний список выпусков, прочитанный с сайта (или null, если его ещё не загружали)</summary>
    public static Feed? Cached()
    {
        try
        {
            return File.Exists(CachedFeedPath)
                ? JsonSerializer.Deserialize<Feed>(File.ReadAllText(CachedFeedPath)) : null;
        }
        catch (JsonException) { return null; }  // порченный файл кэша, считается, что его нет
    }

    /// <summary>
    /// Подтягивает со сайта список выпусков вместе с образами прошивки и сохраняет и то, и другое
    /// для работы без подключения.
    /// </summary>
    public static async Task<Feed> UpdateAsync(CancellationToken cancel = default)
    {
        var json = await Http.GetStringAsync(Site + LatestPath, cancel);
        var feed = JsonSerializer.Deserialize<Feed>(json)
                   ?? throw new InvalidDataException("Пустой список выпусков");

        // Образы прошивки берём сразу все, чтобы прошивать можно было и без интернета
        foreach (var f in feed.Files.Where(f => f.Name.EndsWith(".bin", StringComparison.OrdinalIgnoreCase)))
            await DownloadAsync(feed, f, cancel);

        // The list is written only after every .bin has downloaded and passed its checksum, so a
        // failure leaves the previous cached list in place.
        Directory.CreateDirectory(CacheDir);
        await File.WriteAllTextAsync(CachedFeedPath, json, cancel);
        return feed;
    }

    static string PathOf(Feed feed, FeedFile f)
    {
        // Images are grouped by the version in their own name, so "Calrivik-1.2.3-x.bin" goes under
        // "1.2.3" even when the list's version differs; other names fall back to feed.Version.
        var m = Regex.Match(f.Name, @"^Calrivik-(\d+\.\d+\.\d+)");
        return Path.Combine(CacheDir, m.Success ? m.Groups[1].Value : feed.Version, f.Name);
    }

    static async Task DownloadAsync(Feed feed, FeedFile f, CancellationToken cancel)
    {
        var path = PathOf(feed, f);

        // Уже скачанный файл проверяется по контрольной сумме, а не по одному только имени:
        // иначе устаревший файл остался бы навсегда, если на сайте его перевыпустили
        // под тем же именем.
        if (File.Exists(path) && Matches(await File.ReadAllBytesAsync(path, cancel), f)) return;

        var bytes = await FetchAsync(f, cancel);
        if (!Matches(bytes, f))
            throw new InvalidDataException(f.Name + " пришёл повреждённым, контрольная сумма не сошлась");

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, bytes, cancel);
    }

    /// <summary>
    /// Size is compared first, so a wrong-length image fails without hashing; the hex case of
    /// Sha256 in the list does not matter.
    /// </summary>
    static bool Matches(byte[] data, FeedFile f) =>
        data.Length == f.Size &&
        Convert.ToHexString(SHA256.HashData(data)).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>Программа для установки из списка выпусков</summary>
    public static (FeedFile Setup, Version Version)? Installer(Feed feed)
    {
        foreach (var f in feed.Files)
        {
            var m = Regex.Match(f.Name, @"^CalrivikCPS-(\d+\.\d+\.\d+)-Setup\.msi$");
            if (m.Success && Version.TryParse(m.Groups[1].Value, out var v))
                return (f, v);
        }
        return null;
    }

    /// <summary>
    /// Скачивает пакет установки обновления, проверяет его и сохраняет во временную папку;
    /// возвращает путь к сохранённому файлу.
    /// </summary>
    public static async Task<string> DownloadInstallerAsync(FeedFile f, CancellationToken cancel = default)
    {
        var bytes = await FetchAsync(f, cancel);
        if (!Matches(bytes, f))
            throw new InvalidDataException(f.Name + " пришёл повреждённым, контрольная сумма не сошлась");
        // The installer goes to the temp folder under its list name and overwrites any earlier
        // copy there.
        var path = Path.Combine(Path.GetTempPath(), f.Name);
        await File.WriteAllBytesAsync(path, bytes, cancel);
        return path;
    }

    /// <summary>
    /// Все изменения после указанной версии, от новых к старым. Для прошивки учитываются
    /// только выпуски линии этого устройства
    /// </summary>
    public static List<(string Version, List<string> Changes)> ChangesSince(
        Feed feed, Version? since, bool cps, string variant = "", bool sinceShared = false)
    {
        var line = cps ? "" : FirmwareVariant.Line(variant);
        var rows = new List<(Version Num, string Version, List<string> Changes)>();

        foreach (var r in feed.History ?? [])
        {
            // Для CPS учитываются только выпуски без указанного устройства
            var changes = cps ? r.Cps : r.Firmware;
            // Firmware rows must match the device line exactly; a row with no radio counts as the
            // main line "", which is also the only line used for CPS.
            if ((r.Radio ?? "") != line) continue;
            var num = Number(r.Version);
            if (num == null) continue;
            // Versions equal to or older than since are dropped; the comparison is delegated so
            // that variants and shared builds order correctly.
            if (since != null && FirmwareVariant.Compare(variant, num, since, false, sinceShared) <= 0)
                continue;
            if (changes is { Count: > 0 }) rows.Add((num, r.Version, changes));
        }

        // Если истории нет, показываем общую заметку выпуска одним пунктом, иначе подтверждение
        // обновления осталось бы пустым. Общую заметку берём только для основной линии
        if (rows.Count == 0 && line == "" && (feed.History is not { Count: > 0 }) &&
            !string.IsNullOrWhiteSpace(feed.Notes) && Number(feed.Version) is { } fv &&
            (since == null || fv > since))
            rows.Add((fv, feed.Version, [feed.Notes]));

        var result = rows.OrderByDescending(r => r.Num).Select(r => (r.Version, r.Changes)).ToList();
        // With no known current version only the newest release is shown, not the whole history.
        return since == null ? result.Take(1).ToList() : result;
    }

    public const string Site = "https://updates.example";

    /// <summary>
    /// Изменения готовым текстом для подтверждения обновления.
    /// Выпуски сверх releases сводятся в одну строку со ссылкой на сайт
    /// </summary>
    public static string Describe(List<(string Version, List<string> Changes)> changes,
                                   string product, int releases = 4)
    {
        var sb = new StringBuilder();
        foreach (var (ver, list) in changes.Take(releases))
        {
            if (sb.Length > 0) sb.Append("\n\n");
            sb.Append(product).Append(' ').Append(ver);
            foreach (var change in list) sb.Append("\n•  ").Append(change);
        }
        // Example: with 7 releases and releases = 4, three are summarised as "И ещё 3 выпуска
        // раньше".
        if (changes.Count > releases)
        {
            var older = changes.Count - releases;
            sb.Append("\n\nИ ещё ")
              .Append(older).Append(' ').Append(Plural(older, "выпуск", "выпуска", "выпусков"))
              .Append(" раньше, всё на updates.example/uv380");
        }
        return sb.ToString();
    }

    static string Plural(int n, string one, string few, string many)
    {
        // Russian plural rule: 1, 21 and 101 take "one"; 11 takes "many" through the check below.
        if (n % 10 == 1 && n % 100 != 11) return one;
        var m = n % 10;
        // Endings 2 to 4 take "few" unless the last two digits are 12 to 14; for example, 22 gives
        // "выпуска" and 12 gives "выпусков".
        return m is >= 2 and <= 4 && (n % 100 < 10 || n % 100 >= 20) ? few : many;
    }

    /// <summary>Номер версии без приписок, по которому выпуски сравниваются</summary>
    public static Version? Number(string? version)
    {
        if (version == null) return null;
        // Версия может идти с припиской через пробел и без третьего числа
        if (!Version.TryParse(version.Split(' ')[0], out var v)) return null;
        // A missing third number reads as -1 and is raised to 0, so "1.2" and "1.2.0" compare
        // equal; a suffix after a space, as in "1.2.3 beta", is ignored.
        return new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
    }

    /// <summary>
    /// Образ прошивки нужного вида на сайте: первый файл списка, имя которого
    /// подходит под этот вид, и его версия
    /// </summary>
    public static (FeedFile File, Version Version)? Latest(Feed feed, string variant)
    {
        // The variant is escaped so that its characters match literally; an empty variant matches
        // only plain "Calrivik-x.y.z.bin".
        var tail = variant.Length == 0 ? "" : "-" + Regex.Escape(variant);
        foreach (var f in feed.Files)
        {
            // The first match in list order wins, not the highest version.
            var m = Regex.Match(f.Name, @"^Calrivik-(\d+\.\d+\.\d+)" + tail + @"\.bin$");
            if (m.Success && Version.TryParse(m.Groups[1].Value, out var v))
                return (f, v);
        }
        return null;
    }

    /// <summary>Обновление для устройства, если оно вышло позже того, что стоит сейчас</summary>
    public static (FeedFile File, Version Version)? NewerFor(Feed feed, string? radioVersion)
    {
        var variant = FirmwareVariant.Of(radioVersion);
        var current = Number(radioVersion);
        // An unreadable current version yields no offer at all, rather than treating any image as
        // newer.
        if (current == null || Latest(feed, variant) is not { } offered) return null;
        return FirmwareVariant.Compare(variant, offered.Version, current,
            false, FirmwareVariant.IsShared(radioVersion)) <= 0 ? null : offered;
    }

    /// <summary>
    /// An image is returned only when the offered file is already present in the cache; its
    /// checksum is not checked here.
    /// </summary>
    public static string? ImageFor(Feed feed, string variant) =>
        Latest(feed, variant) is (var f, _) && File.Exists(PathOf(feed, f)) ? PathOf(feed, f) : null;
}
