// A stand-in for the game's server, not the server itself: it answers the lookup and echoes the
// JSON and binary calls, so that the library's jobs can run here. It listens on loopback only,
// HTTP on the port given on its command line and HTTPS on that port plus 10000, where it needs a
// client certificate (any one) and shows a self-signed one for localhost that it makes trusted.
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Hosting;

namespace GameServer
{
    public static class Server
    {
        public static void Main(string[] args)
        {
            Start(int.Parse(args[0])).WaitForShutdown();
        }

        public static WebApplication Start(int port)
        {
            X509Certificate2 certificate = TrustedCertificate();
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.ListenLocalhost(port);
                kestrel.ListenLocalhost(port + 10000, listen => listen.UseHttps(https =>
                {
                    https.ServerCertificate = certificate;
                    https.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
                    https.AllowAnyClientCertificate();
                }));
            });
            WebApplication app = builder.Build();
            app.Run(context => Answer(context, port));
            app.Start();
            return app;
        }

        // Adds the certificate to the CurrentUser Root store, which .NET trusts on Linux; adding
        // it again changes nothing.
        static X509Certificate2 TrustedCertificate()
        {
            using (Stream resource = typeof(Server).Assembly.GetManifestResourceStream("localhost.pfx"))
            using (MemoryStream data = new MemoryStream())
            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                resource.CopyTo(data);
                X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12(data.ToArray(), null);
                store.Open(OpenFlags.ReadWrite);
                store.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
                return certificate;
            }
        }

        static async Task Answer(HttpContext context, int port)
        {
            HttpRequest request = context.Request;
            MemoryStream body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            byte[] reply;
            switch (request.Path.Value)
            {
                case "/addr":
                    string game = request.Query["game"];
                    await context.Response.WriteAsync(string.IsNullOrEmpty(game) ? "" : "127.0.0.1:" + port);
                    return;
                case "/client_rpc":
                    if (!request.Headers.ContainsKey("Session"))
                        reply = BitConverter.GetBytes(0xFFFFFFFFu);
                    else if (body.Length > 64)
                        reply = Compressed(body.ToArray());
                    else
                        reply = body.ToArray();
                    break;
                case "/echo":
                    if (int.TryParse(request.Query["delay"], out int delay))
                        await Task.Delay(delay);
                    context.Response.ContentType = "application/json";
                    reply = body.ToArray();
                    break;
                default:
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    await context.Response.WriteAsync("no api " + request.Path);
                    return;
            }
            await context.Response.Body.WriteAsync(reply);
        }

        // The compressed marker 0x80000000 in machine byte order, then the pack gzip-compressed.
        static byte[] Compressed(byte[] pack)
        {
            MemoryStream reply = new MemoryStream();
            reply.Write(BitConverter.GetBytes(0x80000000u));
            using (GZipStream gzip = new GZipStream(reply, CompressionMode.Compress, true))
                gzip.Write(pack);
            return reply.ToArray();
        }
    }
}
