/*
 * Tests LuminaireCards.GetSheetAsync with a fake HttpMessageHandler in place of the network. Each
 * test runs in a fresh module folder, so the sheet cache under SheetFolder starts empty. A sheet
 * is fetched only from the maker's https host on the default port. Redirects are followed only on
 * that host. A PDF answer is saved as "<name>.pdf" and served from disk afterwards. Anything else
 * gives a message and no file.
 */
using System.Net;
using System.Text;
using Elrotia.Data;
using Obvovio.Core.Support;

namespace Elrotia.Tests.Data;

[Collection(DataSerial.Name)]
public class LuminaireCardsTests
{
    private const string Sheet = "https://belintegra.by/files/sheet.pdf";

    /// <summary>
    /// Answers every request through the given function and counts the calls, so tests can tell
    /// whether the network was asked at all.
    /// </summary>
    private sealed class Site(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public int Calls;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            Calls++;
            return Task.FromResult(answer(r));
        }
    }

    /// <summary>
    /// The body begins with the PDF signature; the HTML answer with status 200 below is refused.
    /// </summary>
    private static HttpResponseMessage Pdf() => new(HttpStatusCode.OK) { Content = new ByteArrayContent(Encoding.ASCII.GetBytes("%PDF-1.7 sheet")) };

    private static async Task InFolder(Func<Task> body)
    {
        string old = ModuleData.Folder;
        // ModuleData.Folder is process-wide, so it is swapped only for the body and restored in
        // finally.
        ModuleData.Folder = Directory.CreateTempSubdirectory("elrotia-cards").FullName;
        try { await body(); }
        finally { ModuleData.Folder = old; }
    }

    [Fact]
    public Task DownloadedSheetIsStoredAndServedFromDiskAfterwards() => InFolder(async () =>
    {
        var site = new Site(_ => Pdf());
        var first = await LuminaireCards.GetSheetAsync("ДСП 01", Sheet, site);
        var second = await LuminaireCards.GetSheetAsync("ДСП 01", Sheet, site);

        Assert.Equal(Path.Combine(LuminaireCards.SheetFolder, "ДСП 01.pdf"), first.Path);
        Assert.Equal(first.Path, second.Path);
        // The second call is served from the saved file, so the site is asked once.
        Assert.Equal(1, site.Calls);
        Assert.Equal(first.Path, LuminaireCards.CachedSheet("ДСП 01"));
    });

    [Fact]
    public Task RedirectOnTheHostIsFollowedAndOffItIsNot() => InFolder(async () =>
    {
        // A relative redirect to /new.pdf stays on the same host, so it is followed and the PDF is
        // saved.
        var ok = new Site(r => r.RequestUri!.AbsolutePath == "/new.pdf" ? Pdf()
            : new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = new Uri("/new.pdf", UriKind.Relative) } });
        Assert.NotNull((await LuminaireCards.GetSheetAsync("A", Sheet, ok)).Path);

        var away = new Site(_ => new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = new Uri("https://example.com/x.pdf") } });
        var r = await LuminaireCards.GetSheetAsync("B", Sheet, away);
        Assert.Null(r.Path);
        // The redirect points to another host, so it is not followed: there is one request and no
        // file.
        Assert.Equal(1, away.Calls);
    });

    [Theory]
    [InlineData(HttpStatusCode.NotFound, "")]
    [InlineData(HttpStatusCode.InternalServerError, "")]
    [InlineData(HttpStatusCode.OK, "<html>not a sheet</html>")]
    public Task BadAnswersAreMessagesNotFiles(HttpStatusCode code, string body) => InFolder(async () =>
    {
        var site = new Site(_ => new HttpResponseMessage(code) { Content = new StringContent(body) });
        var r = await LuminaireCards.GetSheetAsync("C", Sheet, site);
        Assert.Null(r.Path);
        Assert.False(string.IsNullOrEmpty(r.Message));
        // A failed answer leaves nothing in the cache.
        Assert.Null(LuminaireCards.CachedSheet("C"));
    });

    [Theory]
    [InlineData("http://belintegra.by/a.pdf")]
    [InlineData("https://belintegra.by:8443/a.pdf")]
    [InlineData("https://evil.example/a.pdf")]
    [InlineData(null)]
    public Task OnlyTheMakersHttpsSiteIsAsked(string? url) => InFolder(async () =>
    {
        var site = new Site(_ => Pdf());
        var r = await LuminaireCards.GetSheetAsync("D", url, site);
        Assert.Null(r.Path);
        // A plain-http scheme, a non-default port, another host or a null address all fail without
        // any request.
        Assert.Equal(0, site.Calls);
    });

    [Fact]
    public Task NoNetworkIsTheOfflineMessage() => InFolder(async () =>
    {
        var site = new Site(_ => throw new HttpRequestException("down"));
        // A transport exception from the handler becomes the NoInternet message.
        Assert.Equal(LuminaireCards.NoInternet, (await LuminaireCards.GetSheetAsync("E", Sheet, site)).Message);
    });
}
