using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Elrotia.Tests.Drawing;

public class LicenseServerTests
{
    [Fact]
    public async Task EveryActivationAndValidationIsRefused()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = Elrotia.LicenseServerStandIn.Start(port);
        using var http = new HttpClient();

        foreach (var path in new[] { "/api/activate", "/api/v1/validate" })
        {
            var body = new StringContent("{\"key\":\"ELRT-1\",\"machine\":\"m\",\"nonce\":\"n\",\"module\":\"in\"}", Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync(server.Url + path, body);
            Assert.Equal(HttpStatusCode.Forbidden, resp.StatusCode);
            Assert.DoesNotContain("signature", await resp.Content.ReadAsStringAsync());
        }
        Assert.Equal(2, server.Requests);
    }
}
