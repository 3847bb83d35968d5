using System.Net;
using System.Text;
using EvviLix.Client;

namespace EvviLix.Tests;

/// <summary>The client's error rule, through ServerClient against a local handler.</summary>
public class ClientTests
{
    /// <summary>
    /// Records the last request and answers each with reply. An exception from reply surfaces as
    /// the send failing.
    /// </summary>
    sealed class Answer(Func<HttpRequestMessage, HttpResponseMessage> reply) : HttpMessageHandler
    {
        public HttpRequestMessage? Last;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Last = request;
            return Task.FromResult(reply(request));
        }
    }

    static HttpResponseMessage Json(HttpStatusCode code, string body) =>
        new(code) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    [Fact]
    public async Task ErrorBodyBecomesEvviLixExceptionOfItsKind()
    {
        // A JSON error body's kind and message become the exception's Kind and Message unchanged.
        var server = new ServerClient("https://server.test", new Answer(_ => Json(HttpStatusCode.NotFound, """{"kind":"not_found","message":"no such depot"}""")));
        var e = await Assert.ThrowsAsync<EvviLixException>(() => server.Depots());
        Assert.Equal("not_found", e.Kind);
        Assert.Equal("no such depot", e.Message);
    }

    [Fact]
    public async Task OtherFailureIsInternalWithTheStatus()
    {
        // A body that is not JSON gives Kind "internal" and a message of "HTTP " plus the numeric
        // status, 502 here.
        var server = new ServerClient("https://server.test", new Answer(_ => new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("<html/>") }));
        var e = await Assert.ThrowsAsync<EvviLixException>(() => server.Depots());
        Assert.Equal("internal", e.Kind);
        Assert.Equal("HTTP 502", e.Message);
    }

    [Fact]
    public async Task DroppedConnectionIsUnreachable()
    {
        // A transport failure (HttpRequestException) is turned into Kind "unreachable" rather than
        // passed on.
        var server = new ServerClient("https://server.test", new Answer(_ => throw new HttpRequestException("connection reset")));
        var e = await Assert.ThrowsAsync<EvviLixException>(() => server.Hello());
        Assert.Equal("unreachable", e.Kind);
    }

    [Fact]
    public async Task LoginTicketGoesOutAsBearer()
    {
        // Only the login path returns a ticket. Every other path answers an empty array, which is
        // enough for Depots.
        var handler = new Answer(r => r.RequestUri!.AbsolutePath.EndsWith("/login")
            ? Json(HttpStatusCode.OK, """{"ticket":"t-1","user":{"id":1,"name":"ann","is_admin":true},"expires_ns":4102444800000000000}""")
            : Json(HttpStatusCode.OK, "[]"));
        var server = new ServerClient("https://server.test", handler);
        await server.Login("ann", "pw");
        await server.Depots();
        // The ticket from Login goes out on later requests as a bearer token.
        Assert.Equal("Bearer t-1", handler.Last!.Headers.Authorization!.ToString());
    }
}
