/*
 * Runs RPCClient against the GameServer.Server that the StandIn fixture starts in-process, and
 * checks server lookup, JSON and binary calls, headers, HTTPS with a client certificate, proxies
 * and the strict certificate check. Every test in the class shares one server through
 * IClassFixture, so each test builds its own client against the same port. Tests run one at a time
 * because two of them set process-wide state, RPCClient.GlobalProxy and ServicePointManager's
 * validation callback, and reset it in finally blocks.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using BraroNia.RPC;
using ByteBuffer;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraroNia.RPC.Tests
{
    /// <summary>
    /// A record compares by value, so Assert.Equal passes when the JSON round trip gives back the
    /// same Name and Count.
    /// </summary>
    public record Item(string Name, int Count);

    public enum Op : ushort
    {
        Ping = 7,
        /// <summary>
        /// OpCode lands in the pack's first two bytes, which the server echoes back unchanged.
        /// </summary>
        Bulk = 0x1234
    }

    // Starts the stand-in game server on a free loopback port P (HTTPS on P + 10000).
    public class StandIn : IDisposable
    {
        public readonly int Port;
        readonly WebApplication server;

        public StandIn()
        {
            // Starts at a random port in 20000 to 39999; a port already bound throws IOException
            // and the loop tries the next one. The return inside the try leaves the constructor,
            // so Port keeps the value that worked.
            for (Port = 20000 + Random.Shared.Next(20000); server == null; Port++)
            {
                try { server = GameServer.Server.Start(Port); return; }
                catch (IOException) { }
            }
        }

        /// <summary>
        /// Blocks until the server stops, once the test class has finished.
        /// </summary>
        public void Dispose() => server.StopAsync().Wait();
    }

    public class RPCClientTests : IClassFixture<StandIn>
    {
        static readonly Item Sword = new Item("sword", 3);
        readonly int port;

        public RPCClientTests(StandIn standIn) => port = standIn.Port;

        /// <summary>
        /// The client asks this port's /addr for the game; an empty game name gets an empty answer.
        /// </summary>
        RPCClient.Builder Lookup(string game) =>
            new RPCClient.Builder().WithCustomResolveURL("http://localhost:" + port).WithGame(game);

        // Writes content after the OpCode and keeps the pack as it is sent.
        static RPCClient.ParseParam Write(byte[] content, Action<byte[]> sent) => pack =>
        {
            // Appends after the current Size, which already covers the OpCode.
            Array.Copy(content, 0, pack.Buffer, pack.Size, content.Length);
            pack.Size += (uint)content.Length;
            // Copies exactly the first Size bytes at send time, so the test can compare them with
            // the echoed reply.
            sent(pack.Buffer.Take((int)pack.Size).ToArray());
        };

        [Fact]
        public async Task LookupFindsTheGamesServerOrNone()
        {
            RPCClient client = Lookup("quest").Build();
            client.WaitTilReady();
            Assert.True(client.IsReady());
            Assert.Equal("http://127.0.0.1:" + port, await client.GetServerAddress());

            RPCClient noGame = Lookup("").Build();
            noGame.WaitTilReady();
            Assert.False(noGame.IsReady());

            // A .invalid host never resolves, so the call can only succeed through the server
            // override.
            RPCClient overridden = new RPCClient.Builder().WithCustomResolveURL("http://unreachable.invalid:1")
                .WithServerOverride("127.0.0.1:" + port).Build();
            Assert.Equal(Sword, await overridden.CallRpc<Item, Item>("echo", Sword));
        }

        [Fact]
        public async Task JsonCallReturnsTheReplyOrThrows()
        {
            RPCClient client = Lookup("quest").Build();
            Assert.Equal(Sword, await client.CallRpc<Item, Item>("echo", Sword));

            RPCHttpRequestException error = await Assert.ThrowsAsync<RPCHttpRequestException>(
                () => client.CallRpc<Item, Item>("shop", Sword));
            Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
            // For an unknown path the server answers 404 with "no api " plus the path, and the
            // exception is expected to carry both.
            Assert.Equal("no api /shop", error.Data);

            Exception late = await Assert.ThrowsAnyAsync<Exception>(
                () => client.CallRpc<Item, Item>("echo?delay=3000", Sword, TimeSpan.FromMilliseconds(300)));
            // The server waits 3000 ms against a 300 ms timeout, and either exception type counts
            // as the timeout.
            Assert.True(late is TaskCanceledException || late is TimeoutException, late.ToString());
        }

        [Fact]
        public async Task BinaryCallEchoesPlainAndCompressedPacksAndNullOnRelogin()
        {
            // Without a Session header /client_rpc replies with four 0xFF bytes instead of the
            // echo.
            RPCClient client = Lookup("quest").AddHeader("Session", "s1").Build();
            byte[] sent = null;
            NetPack reply = await client.CallRpc(Op.Ping, Write(new byte[] { 1, 2, 3 }, s => sent = s));
            Assert.Equal((ushort)Op.Ping, reply.OpCode);
            // A body of 64 bytes or fewer comes back as sent, OpCode included.
            Assert.Equal(sent, reply.Buffer.Take((int)reply.Size));

            // The 100 content bytes push the body past 64 bytes, so the server replies with the
            // 0x80000000 marker and the pack gzip-compressed.
            byte[] bulk = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            reply = await client.CallRpc(Op.Bulk, Write(bulk, s => sent = s));
            Assert.Equal(sent, reply.Buffer.Take((int)reply.Size));

            // This client has no Session header, and the test expects the relogin reply to give
            // null.
            Assert.Null(await Lookup("quest").Build().CallRpc(Op.Ping, Write(bulk, s => sent = s)));
        }

        [Fact]
        public async Task CallbackGetsTheReplyAndIgnoreErrorGivesNullWithoutServer()
        {
            RPCClient client = Lookup("quest").AddHeader("Session", "s1").Build();
            TaskCompletionSource<NetPack> delivered = new TaskCompletionSource<NetPack>();
            byte[] sent = null;
            client.CallRpc(Op.Ping, Write(new byte[] { 9 }, s => sent = s), pack => delivered.SetResult(pack));
            // The timeout turns a callback that never fires into a failure rather than a hang.
            NetPack reply = await delivered.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(sent, reply.Buffer.Take((int)reply.Size));

            // An empty game finds no server, and CallRpcIgnoreError is expected to give null
            // rather than throw.
            Assert.Null(await Lookup("").Build().CallRpcIgnoreError(Op.Ping, pack => { }));
        }

        [Fact]
        public async Task HeaderAfterBuildIsSent()
        {
            RPCClient client = Lookup("quest").Build();
            client.WaitTilReady();
            // Without Session the call gives null, and the header added after Build must change
            // that.
            Assert.Null(await client.CallRpc(Op.Ping, pack => { }));

            client.Header("Session", "late");
            NetPack reply = await client.CallRpc(Op.Ping, pack => { });
            Assert.Equal((ushort)Op.Ping, reply.OpCode);
        }

        /// <summary>
        /// Builds a self-signed RSA certificate valid from yesterday to tomorrow, exports it as PFX
        /// with the password "secret", then gzips it and encodes it as Base64, the form the test
        /// passes to WithClientCertificates.
        /// </summary>
        static string ClientCertificate()
        {
            using RSA key = RSA.Create(2048);
            CertificateRequest request = new CertificateRequest("CN=player", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            MemoryStream packed = new MemoryStream();
            using (GZipStream gzip = new GZipStream(packed, CompressionMode.Compress, true))
                gzip.Write(certificate.Export(X509ContentType.Pfx, "secret"));
            return Convert.ToBase64String(packed.ToArray());
        }

        [Fact]
        public async Task HttpsShiftsThePortAndSendsTheClientCertificate()
        {
            RPCClient client = Lookup("quest").WithHttpsTransport().WithClientCertificates(ClientCertificate(), "secret").Build();
            // The server listens for HTTPS on the port plus 10000, and its localhost certificate
            // is added to the CurrentUser Root store.
            Assert.Equal("https://127.0.0.1:" + (port + 10000), await client.GetServerAddress());
            Assert.Equal(Sword, await client.CallRpc<Item, Item>("echo", Sword));

            RPCClient anonymous = Lookup("quest").WithHttpsTransport().Build();
            // The HTTPS listener requires a client certificate, so a client without one is
            // expected to fail the handshake.
            await Assert.ThrowsAsync<HttpRequestException>(() => anonymous.CallRpc<Item, Item>("echo", Sword));
        }

        [Fact]
        public async Task CallsGoThroughTheGivenOrTheGlobalProxy()
        {
            // The proxy is the local server itself; it routes on the path alone, so "/echo" is
            // answered even though the target host is unreachable.
            WebProxy standIn = new WebProxy("http://127.0.0.1:" + port);
            RPCClient client = new RPCClient.Builder().WithServerOverride("unreachable.invalid:1").WithProxy(standIn).Build();
            Assert.Equal(Sword, await client.CallRpc<Item, Item>("echo", Sword));

            RPCClient.GlobalProxy = standIn;
            try
            {
                client = new RPCClient.Builder().WithServerOverride("unreachable.invalid:1").Build();
                Assert.Equal(Sword, await client.CallRpc<Item, Item>("echo", Sword));
            }
            finally
            {
                // Cleared so that later clients in this process don't go through the proxy.
                RPCClient.GlobalProxy = null;
            }
        }

        [Fact]
        public void StrictCertificateCheckRefusesMismatchPartialChainAndUnpinnedRoots()
        {
            RemoteCertificateValidationCallback check = RPCClient.GetStrictBraroniaCertificateValidationCallback();
            using RSA caKey = RSA.Create(2048), leafKey = RSA.Create(2048);
            CertificateRequest caRequest = new CertificateRequest("CN=Game CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marks the certificate as a critical CA with no path-length limit, so it can sign the
            // leaf.
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using X509Certificate2 ca = caRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            using X509Certificate2 leaf = new CertificateRequest("CN=game.braronia.com", leafKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .Create(ca, DateTimeOffset.Now.AddHours(-1), DateTimeOffset.Now.AddHours(1), new byte[] { 1 });
            // A sender that isn't a web request, unlike pinned below.
            object other = new object();

            X509Chain full = new X509Chain();
            // Neither certificate names a revocation source, so checking is turned off.
            full.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            full.ChainPolicy.ExtraStore.Add(ca);
            // The result of Build is ignored; the check reads the chain's elements and status.
            full.Build(leaf);
            HttpWebRequest pinned = WebRequest.CreateHttp("https://game.braronia.com/");
            Assert.True(check(other, leaf, full, SslPolicyErrors.None));
            // The test expects the pinned domain to refuse the same chain, because its root is
            // this ad hoc CA.
            Assert.False(check(pinned, leaf, full, SslPolicyErrors.None));
            Assert.False(check(other, leaf, full, SslPolicyErrors.RemoteCertificateNameMismatch));

            // Without its issuer the chain's one status is PartialChain, which only the pinned domain may pass.
            X509Chain partial = new X509Chain();
            partial.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            partial.Build(leaf);
            Assert.False(check(other, leaf, partial, SslPolicyErrors.RemoteCertificateChainErrors));

            RPCClient.InstallGlobalStrictBraroniaCertificateValidation();
            try
            {
                // The installed global callback must refuse the pinned request just as the direct
                // check does.
                Assert.False(ServicePointManager.ServerCertificateValidationCallback(pinned, leaf, full, SslPolicyErrors.None));
            }
            finally
            {
                // Reset so that later HTTPS calls in this process use default validation.
                ServicePointManager.ServerCertificateValidationCallback = null;
            }
        }

        [Fact]
        public async Task AsHttpClientReachesTheLookedUpServer()
        {
            HttpClient http = Lookup("quest").Build().AsHttpClient();
            // The relative path resolves against the looked-up server, whose /addr echoes its own
            // address.
            Assert.Equal("127.0.0.1:" + port, await http.GetStringAsync("addr?game=quest"));
        }
    }
}
