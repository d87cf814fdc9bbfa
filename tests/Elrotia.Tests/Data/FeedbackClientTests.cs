/*
 * Checks that FeedbackClient talks to whatever address LicenseConfig holds. The test points it at
 * a local test server that refuses every call. Send then fails with a non-empty message, Links
 * gives two empty strings, and the server still counts at least one request.
 */
using System.Net;
using System.Net.Sockets;
using Obvovio.Core.Licensing;
using Obvovio.Core.Support;

namespace Elrotia.Tests.Data;

[Collection(DataSerial.Name)]
public class FeedbackClientTests
{
    [Fact]
    public void FeedbackUsesTheLicenceServerAndARefusalGivesNothing()
    {
        // Binding to port 0 lets the system pick a free port. It is released at once so the local
        // test server can take it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        // The configuration is saved and restored in finally, so the other tests see it unchanged.
        var (url, modulus, exponent) = (LicenseConfig.ServerUrl, LicenseConfig.Modulus, LicenseConfig.Exponent);
        using var server = LicenseServerStandIn.Start(port);
        try
        {
            LicenseConfig.Override(server.Url, modulus, exponent);
            Assert.True(FeedbackClient.Available);

            var (ok, message) = FeedbackClient.Send("bug", "text", "me@example.com", [0xFF, 0xD8]);

            Assert.False(ok);
            Assert.False(string.IsNullOrEmpty(message));
            Assert.Equal(("", ""), FeedbackClient.Links());               // GET /meta: refused, no links
            // SpinUntil waits up to 5000 ms for the server to record a request.
            Assert.True(SpinWait.SpinUntil(() => server.Requests > 0, 5000));
        }
        finally { LicenseConfig.Override(url, modulus, exponent); }
    }
}
