/*
 * Tests ServerContacts against a real HttpListener on loopback. A served listing must be mapped to
 * group and person tuples, while a missing list or an unreachable server must give null. AddTo
 * must merge only entries the book lacks. Ask starts a one-request server task, calls GetAsync
 * with a "host:port" string, and then awaits that task.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Calrivik.Cps.Contacts;

namespace Calrivik.Cps.Tests;

public class ServerContactsTests
{
    private static int FreePort()
    {
        // Port 0 makes the OS choose an unused port, which is read back and released so the caller
        // can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Один запрос к настоящему HTTP-серверу на 127.0.0.1: список отдаётся только по /dmrconnect.json.</summary>
    private static async Task<ServerContacts.Listing?> Ask(string? json)
    {
        var port = FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var serve = Task.Run(async () =>
        {
            // The server task handles exactly one request and then ends.
            var ctx = await server.GetContextAsync();
            // A null json answers 404 on any path; otherwise only /dmrconnect.json gets 200 with
            // the body.
            var ok = json is not null && ctx.Request.Url!.AbsolutePath == "/dmrconnect.json";
            ctx.Response.StatusCode = ok ? 200 : 404;
            if (ok) await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(json!));
            ctx.Response.Close();
        });
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        var listing = await ServerContacts.GetAsync("127.0.0.1:" + port, http);
        // Awaiting after GetAsync confirms that the request was served and rethrows any exception
        // from the server task.
        await serve;
        return listing;
    }

    [Fact]
    public async Task ServerListIsFetched()
    {
        var listing = await Ask("""{"groups":[{"id":2501,"name":"Russia / Moscow"}],"people":[{"id":2500001,"callsign":"R1ABC"}]}""");

        Assert.NotNull(listing);
        // The group name "Russia / Moscow" is expected back as just "Moscow".
        Assert.Equal([(2501u, "Moscow")], listing.Groups);
        Assert.Equal([(2500001u, "R1ABC")], listing.People);
    }

    [Fact]
    public async Task NoListOrNoAnswerGivesNull()
    {
        Assert.Null(await Ask(null));
        // Nobody listens on the port any more.
        using var http = new HttpClient();
        // FreePort has released the port, so the connection fails, and GetAsync must return null
        // instead of throwing.
        Assert.Null(await ServerContacts.GetAsync("127.0.0.1:" + FreePort(), http));
    }

    [Fact]
    public void AddToSkipsCallsignsAndIdsTheBookHas()
    {
        var book = new List<BookEntry> { new() { Id = 2500001, Callsign = "R1ABC", Name = "Иван" } };

        // "r1abc" is skipped because its callsign matches R1ABC regardless of case, and R1XYZ is
        // skipped because its id 2500001 is already in the book; only R1DEF is added, at the end.
        var added = ServerContacts.AddTo(book, [(2500009u, "r1abc"), (2500001u, "R1XYZ"), (2500003u, "R1DEF")]);

        Assert.Equal(1, added);
        Assert.Equal(["R1ABC", "R1DEF"], book.Select(e => e.Callsign));
    }
}
