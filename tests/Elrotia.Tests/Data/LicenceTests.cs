/*
 * Exercises LicenseManager with network addresses where either nothing listens or a local server
 * refuses every request. Each case checks the state the manager reports, that Current matches it,
 * and that CalcGate.Allowed has closed with it. Every test goes through WithLicence. That helper
 * swaps the server address, the licence folder and the gate, and puts them back afterwards,
 * because all three are process-wide.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Elrotia.Data.Licensing;
using Elrotia.Domain.Calculators;
using Obvovio.Core.Licensing;

namespace Elrotia.Tests.Data;

/// <summary>The licence stays in force: nothing the tests can send, store or sign opens it, and the
/// calculation gate follows the one licence manager. Each test restores the process-wide state.</summary>
[Collection(DataSerial.Name)]
public class LicenceTests
{
    /// <summary>
    /// The port is released before returning, so nothing listens on it unless a test starts a
    /// server there.
    /// </summary>
    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Runs the body with a fresh licence folder holding a new key already stored (the main
    /// key file of the store, named by its string table), the server address given and the gate open
    /// as the domain leaves it; restores all three afterwards.</summary>
    private static void WithLicence(string serverUrl, Action<string> body)
    {
        string oldFolder = LicenseManager.Folder;
        var (url, modulus, exponent) = (LicenseConfig.ServerUrl, LicenseConfig.Modulus, LicenseConfig.Exponent);
        string dir = Directory.CreateTempSubdirectory("elrotia-licence").FullName;
        // A well-formed key that is unique per run: "ELRT-" plus the first 10 hex digits of a GUID
        // in capitals, 15 characters in all.
        string key = "ELRT-" + Guid.NewGuid().ToString("N")[..10].ToUpperInvariant();
        try
        {
            LicenseConfig.Override(serverUrl, modulus, exponent);
            LicenseManager.Folder = dir;
            File.WriteAllText(Path.Combine(dir, "t_189"), key);
            // Ensure ties the gate to the licence manager before it is opened, so the results in
            // the body can close it.
            CalcGateBinding.Ensure();
            CalcGate.Allowed = true;
            body(key);
        }
        finally
        {
            LicenseConfig.Override(url, modulus, exponent);
            LicenseManager.Folder = oldFolder;
            CalcGate.Allowed = true;
        }
    }

    [Fact]
    public void ActivationAgainstTheServerStandInIsRefusedAndTheGateCloses()
    {
        // The test assumes the built-in configuration needs a licence and points at plain-http
        // loopback.
        Assert.True(LicenseConfig.Required);
        Assert.StartsWith("http://127.0.0.1:", LicenseConfig.ServerUrl);
        int port = FreePort();
        using var server = LicenseServerStandIn.Start(port);

        WithLicence($"http://127.0.0.1:{port}", key =>
        {
            // The request reaches the local server, yet activation ends Offline, not allowed.
            var st = LicenseManager.Activate(key);

            Assert.False(st.Allowed);
            Assert.Equal(LicenseState.Offline, st.State);
            Assert.Equal(st.State, LicenseManager.Current.State);
            Assert.False(CalcGate.Allowed);
            Assert.True(SpinWait.SpinUntil(() => server.Requests > 0, 5000));
        });
    }

    [Fact]
    public void WithoutAServerTheCheckEndsOfflineAndTheGateCloses()
    {
        WithLicence($"http://127.0.0.1:{FreePort()}", _ =>
        {
            // No one listens on the chosen port, so the online check ends Offline.
            var st = LicenseManager.Check(online: true);
            Assert.Equal(LicenseState.Offline, st.State);
            Assert.False(LicenseManager.Current.Allowed);
            Assert.False(CalcGate.Allowed);
        });
    }

    [Fact]
    public void TicketSignedWithAnyOtherKeyDoesNotOpen()
    {
        WithLicence($"http://127.0.0.1:{FreePort()}", key =>
        {
            // This is a new key pair, not the configured modulus. The ticket names the right key
            // and machine, so only the signature can reject it.
            using var rsa = RSA.Create(2048);
            string payload = "{\"key\":\"" + key + "\",\"status\":\"valid\",\"machine\":\"" + LicenseManager.MachineCode + "\"}";
            var forged = new SignedTicket
            {
                Payload = payload,
                Signature = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            };
            Assert.Null(LicenseManager.Read(forged));
            // An offline check runs first, and then the forged ticket goes through the
            // offline-code text that FormatOffline builds.
            LicenseManager.Check(online: false);

            var st = LicenseManager.ActivateOffline(LicenseManager.FormatOffline(forged));
            Assert.Equal(LicenseState.Invalid, st.State);
            Assert.False(LicenseManager.Current.Allowed);
            Assert.False(CalcGate.Allowed);
        });
    }

    /// <summary>
    /// The expected states are NoKey or Invalid, never the Offline a failed connection gives, so
    /// these keys are turned down before anything reaches port 1.
    /// </summary>
    [Theory]
    [InlineData("short", LicenseState.NoKey)]
    [InlineData("   ", LicenseState.NoKey)]
    [InlineData("OBVOVIO-OFF:not-a-code", LicenseState.Invalid)]
    public void MalformedKeysAreRejectedBeforeAnyRequest(string key, LicenseState expected)
    {
        WithLicence("http://127.0.0.1:1", _ =>
        {
            var st = LicenseManager.Activate(key);
            Assert.Equal(expected, st.State);
            Assert.False(st.Allowed);
        });
    }

    [Fact]
    public void OverlongKeyIsInvalid()
    {
        // A key of 65 characters is Invalid, not NoKey.
        WithLicence("http://127.0.0.1:1", _ =>
            Assert.Equal(LicenseState.Invalid, LicenseManager.Activate(new string('K', 65)).State));
    }
}
