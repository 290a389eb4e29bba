/*
 * Builds an RPC client whose HTTP or HTTPS transport points either at a given server or at an
 * address fetched from a resolve endpoint. Calls come in two forms: binary NetPack calls keyed by
 * an enum op code, and JSON calls to a named API path. Build starts MakeTransport without waiting
 * for it, so the client holds a pending transport task that every call awaits first. IsReady and
 * WaitTilReady check that task or block on it. Static helpers build a certificate validation
 * callback that joins a chain check with thumbprint pinning for the pinned domain.
 */
using System;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using ByteBuffer;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Threading;
using Newtonsoft.Json;

namespace BraroNia.RPC
{
    /// <summary>
    /// Carries a non-success HTTP status and the response body; the exception message is the status
    /// enum's name, e.g. "NotFound" for 404.
    /// </summary>
    public class RPCHttpRequestException : Exception
    {
        public HttpStatusCode StatusCode;
        /// <summary>
        /// This field hides the inherited Exception.Data dictionary, so code that holds the
        /// exception typed as Exception reads the dictionary, not this string.
        /// </summary>
        public string Data;

        public RPCHttpRequestException(HttpStatusCode statusCode, string data)
            : base(statusCode.ToString())
        {
            Data = data;
            StatusCode = statusCode;
        }
    }

    public class RPCClient
    {
        public enum TransportType
        {
            Http,
            Https
        };

        public class Builder
        {
            /// <summary>
            /// Used when no custom resolve URL is set, both for the address lookup and as the
            /// source of OverrideHost for HTTPS to a bare IPv4 address.
            /// </summary>
            private static readonly string DefaultResolveURL = "https://game.braronia.com:17233";

            private string resolveURL = null;
            /// <summary>
            /// When set, resolution is skipped and the value is used verbatim as the host:port part
            /// of the base URL, with no HTTPS port shift.
            /// </summary>
            private string serverOverride = null;
            /// <summary>
            /// Appended unescaped to the lookup query; left empty, the query ends in "game=".
            /// </summary>
            private string game = string.Empty;
            private Dictionary<string, string> customHeaders = new Dictionary<string, string>();
            private TransportType transportType = TransportType.Http;
            /// <summary>
            /// Stays null until the first WithClientCertificates call and is handed on only by the
            /// HTTPS branch.
            /// </summary>
            private X509Certificate2Collection clientCertificates = null;
            private IWebProxy proxy = null;

            public Builder() { }

            /// <summary>
            /// Returns at once while the lookup runs in the background. Fields are also read after
            /// MakeTransport's first await, so changing the builder after Build can still affect
            /// the transport.
            /// </summary>
            public RPCClient Build()
            {
                return new RPCClient(this.MakeTransport());
            }

            public Builder WithServerOverride(string url)
            {
                this.serverOverride = url;
                return this;
            }

            public Builder WithCustomResolveURL(string resolveURL)
            {
                this.resolveURL = resolveURL;
                return this;
            }

            public Builder WithGame(string game)
            {
                this.game = game;
                return this;
            }

            public Builder AddHeader(string name, string value)
            {
                // Dictionary.Add throws ArgumentException if the name was already added.
                this.customHeaders.Add(name, value);
                return this;
            }

            public Builder WithTransport(TransportType type)
            {
                this.transportType = type;
                return this;
            }

            public Builder WithHttpTransport()
            {
                this.transportType = TransportType.Http;
                return this;
            }

            public Builder WithHttpsTransport()
            {
                this.transportType = TransportType.Https;
                return this;
            }

            /// <summary>
            /// The base64 text decodes to compressed bytes that ZipHelper expands into
            /// password-protected certificate data. Repeated calls add to one collection, and bad
            /// base64 throws FormatException.
            /// </summary>
            public Builder WithClientCertificates(string certDataBase64, string password)
            {
                if (this.clientCertificates == null)
                {
                    this.clientCertificates = new X509Certificate2Collection();
                }

                byte[] certData = Convert.FromBase64String(certDataBase64);
                certData = ZipHelper.Decompress(certData, 0, certData.Length);

                this.clientCertificates.Add(new X509Certificate2(certData, password));
                return this;
            }

            public Builder WithProxy(IWebProxy proxy)
            {
                this.proxy = proxy;
                return this;
            }

            async private Task<RPCTransport> MakeTransport()
            {
                // An override wins. Otherwise resolution runs, and it returns null on any failure.
                var server = this.serverOverride ?? await this.ResolveServerAddress().ConfigureAwait(false);

                if (string.IsNullOrWhiteSpace(server))
                {
                    // A null transport makes IsReady report false and GetServerAddress yield null.
                    return null;
                }

                switch (transportType)
                {
                    case TransportType.Http:
                        {
                            return new HttpRPCTransport("http://" + server + "/", this.proxy)
                                {
                                    CustomHeaders = this.customHeaders
                                };
                        }

                    case TransportType.Https:
                        {
                            // The transport copies the headers into its client's default request
                            // headers, where Header() on the client later adds too.
                            var t = new HttpRPCTransport("https://" + server + "/", this.proxy)
                                {
                                    CustomHeaders = this.customHeaders,
                                    ClientCertificates = this.clientCertificates
                                };
                            // Only for a dotted-quad address with optional port: OverrideHost
                            // becomes the host part of the resolve URL, without its port.
                            if (IsValidIPv4Endpoint(server))
                            {
                                var uri = new Uri(this.resolveURL ?? DefaultResolveURL);
                                t.OverrideHost = uri.Host;
                            }
                            return t;
                        }
                }

                // Reached only for a TransportType value outside the two declared members.
                return null;
            }

            /// <summary>
            /// Performs GET {resolve}/addr?game={game} and treats the response body as the server
            /// address.
            /// </summary>
            async private Task<string> ResolveServerAddress()
            {
                try
                {
                    // request server addr
                    var request = System.Net.WebRequest.CreateHttp((this.resolveURL ?? DefaultResolveURL)  + "/addr?game=" + this.game);
                    WebResponse response = await request.GetResponseAsync().ConfigureAwait(false);
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string server = reader.ReadToEnd();

                        if (this.transportType == TransportType.Https)
                        {
                            if (!string.IsNullOrWhiteSpace(server) && server.Contains(":"))
                            {
                                var ipPort = server.Split(':');
                                var portNum = UInt16.Parse(ipPort[1]);
                                portNum += 10000;
                                return String.Format("{0}:{1}", ipPort[0], portNum);
                            }

                            return null;
                        }

                        // For HTTP the body is returned as read, including any trailing newline.
                        return server;
                    }
                }
                catch (Exception)
                {
                }

                // Every exception in the lookup, whether network, parse or port, ends up here as a
                // null address.
                return null;
            }

            private bool IsValidIPv4Endpoint(string ipString)
            {
                if (string.IsNullOrWhiteSpace(ipString))
                    return false;

                string[] ipAndPort = ipString.Split(':');
                if (ipAndPort.Length > 2)
                    return false;

                if (ipAndPort.Length == 2 && !UInt16.TryParse(ipAndPort[1], out _))
                    return false;

                string[] splitValues = ipAndPort[0].Split('.');
                if (splitValues.Length != 4)
                    return false;

                foreach(string s in splitValues)
                {
                    if (!byte.TryParse(s, out _))
                        return false;
                }
                return true;
            }
        }

        public static IWebProxy GlobalProxy = null;

        /// <summary>
        /// Entries are compared exactly against X509Certificate.Thumbprint, which is uppercase hex,
        /// so new entries must be uppercase too.
        /// </summary>
        private static readonly SortedSet<string> TrustedRootCertHashes = new SortedSet<string>(new string[] {
            //CFCA EV ROOT
            "9E99A48A9960B14926BB7F3B02E22DA2B0AB7280",
            //GlobalSign
            "594F2DD10352C2360138EE35AA906F973AA30BD3",
            //DigiCert
            "EC4191D1F357BD539483286FA67FD219143D2611",
            //Verisign
            "933C6DDEE95C9C41A40F9F50493D82BE03AD87BF"
        });

        /// <summary>
        /// A certificate with this thumbprint is accepted outside its dates by the chain check. As
        /// the last chain element it passes the pin only if the element before it is in
        /// TrustedRootCertHashes.
        /// </summary>
        private static readonly SortedSet<string> ExpiredTrustedRootCertX3Hashes = new SortedSet<string>(new string[] {
            //Let's Encrypt Authority X3(ISRG Root X1)
            "DAC9024F54D8F6DF94935FB1732638CA6AD77C13"
        });

        /// <summary>
        /// Replaces the process-wide callback for ServicePointManager-based requests, which
        /// includes the HttpWebRequest used for address lookup.
        /// </summary>
        public static void InstallGlobalStrictBraroniaCertificateValidation()
        {
            ServicePointManager.ServerCertificateValidationCallback = GetStrictBraroniaCertificateValidationCallback();
        }

        public static RemoteCertificateValidationCallback GetStrictBraroniaCertificateValidationCallback()
        {
            return (object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors sslPolicyErrors) =>
            {
                // && short-circuits, so the pin check runs only after the chain check passes.
                if (IsCertificateChainTrusted(sslPolicyErrors, chain, sender) && IsBraroniaCertificateValid(chain, sender))
                {
                    return true;
                }

                return false;
            };
        }

        /// <summary>
        /// A chain with no policy errors passes. A chain with only chain errors passes when the
        /// sender is an HttpWebRequest for the pinned domain, whose pin check then stands in for
        /// the missing root, its single status is PartialChain and every element is inside its
        /// validity window. The listed expired root passes whatever its dates. Any other error,
        /// such as a name mismatch, rejects the connection.
        /// </summary>
        private static bool IsCertificateChainTrusted(SslPolicyErrors sslPolicyErrors, X509Chain chain, object sender)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }

            //chain elements link certs from top to down
            var host = (sender as HttpWebRequest)?.RequestUri.Host;
            // The host must equal the domain or end with "." plus the domain, so a host that
            // merely ends in the same letters without the dot fails.
            if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors && host != null && (host == "braronia.com" || host.EndsWith(".braronia.com")))
            {
                var result = false;
                //首先，root ( cahin[0] ) 存在 ExpiredTrustedRootCert ( X509ChainStatusFlags.PartialChain )
                //否则，ExpiredTrustedRootCert 不应该存在于信任链中
                if (chain.ChainStatus?.Length == 1 && chain.ChainStatus[0].Status == X509ChainStatusFlags.PartialChain && chain.ChainElements != null && chain.ChainElements.Count > 0)
                {
                    result = true;
                    foreach (var element in chain.ChainElements)
                    {
                        var cert = element.Certificate;
                        // Both bounds are strict, and VerificationTime is the time the chain
                        // policy verifies against.
                        var certInDate = cert.NotBefore < chain.ChainPolicy.VerificationTime && chain.ChainPolicy.VerificationTime < cert.NotAfter;

                        if (!certInDate)
                        {
                            certInDate = ExpiredTrustedRootCertX3Hashes.Contains(cert.Thumbprint);
                        }

                        result &= certInDate;
                    }
                }

                return result;
            }

            return false;
        }

        /// <summary>
        /// Pinning applies only when the sender is an HttpWebRequest to the pinned domain; every
        /// other sender or host returns true here. Chains with fewer than two elements fail.
        /// </summary>
        private static bool IsBraroniaCertificateValid(X509Chain chain, object sender)
        {
            var request = sender as HttpWebRequest;
            if (request != null)
            {
                var host = request.RequestUri.Host;
                if (host == "braronia.com" || host.EndsWith(".braronia.com"))
                {
                    // compare hash
                    if (chain.ChainElements.Count >= 2)
                    {
                        // The last element is the root end of the chain, since elements run from
                        // leaf to root.
                        var ce = chain.ChainElements[chain.ChainElements.Count - 1];
                        if (TrustedRootCertHashes.Contains(ce.Certificate.Thumbprint))
                        {
                            return true;
                        }

                        //expired cert
                        if (ExpiredTrustedRootCertX3Hashes.Contains(ce.Certificate.Thumbprint))
                        {
                            // The next-to-last element is the certificate directly below that
                            // root.
                            var parentCert = chain.ChainElements[chain.ChainElements.Count - 2];
                            if (TrustedRootCertHashes.Contains(parentCert.Certificate.Thumbprint))
                            {
                                return true;
                            }
                        }
                    }

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Used both to write request parameters into a NetPack and to read a response NetPack.
        /// </summary>
        public delegate void ParseParam(NetPack buf);

        /// <summary>
        /// Shared by every call, each of which awaits it before touching the transport.
        /// </summary>
        private Task<RPCTransport> transport;

        protected RPCClient(Task<RPCTransport> t)
        {
            this.transport = t;
        }

        protected RPCClient(RPCTransport t)
        {
            this.transport = Task.FromResult(t);
        }

        public bool IsReady()
        {
            // Does not block: it is false while the task is pending, when it faulted, or when it
            // produced null.
            return this.transport.Status == TaskStatus.RanToCompletion && this.transport.Result != null;
        }

        public void WaitTilReady()
        {
            // If the task faulted, Wait rethrows the error wrapped in AggregateException.
            this.transport.Wait();
        }

        public async Task<string> GetServerAddress()
        {
            return (await this.transport)?.GetServerAddress();
        }

        public HttpClient AsHttpClient()
        {
            // Blocks on Result until ready. The cast throws if the transport is not an
            // HttpRPCTransport, and a null transport gives NullReferenceException.
            return ((HttpRPCTransport) this.transport.Result).InternalClient;
        }

        public void CallRpc<T>(T rid, ParseParam func, ParseParam callback) where T : Enum
        {
            // The scheduler is captured at call time, so the callback runs on the caller's
            // synchronization context when there is one, else on the current scheduler.
            TaskScheduler retScheduler = SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Current;
            this.CallRpcIgnoreError(rid, func)
                .ContinueWith((Task<NetPack> pack) => {
                     try {
                       // A null result covers both an error already logged by CallRpcIgnoreError
                       // and a null returned by the transport, and the callback is skipped for it.
                       if(callback != null && pack.Result != null) {
                            callback(pack.Result);
                       }
                     } catch (System.Exception e) {
                       UnityEngine.Debug.LogError("rpc callback error: " + e);
                     }
                }, retScheduler);
        }

        /// <summary>
        /// Every exception, including ones thrown by func, is logged and turned into a null result.
        /// </summary>
        public async Task<NetPack> CallRpcIgnoreError<T>(T rid, ParseParam func) where T : Enum
        {
            try
            {
                return await this.CallRpc<T>(rid, func);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError("rpc error: " + e);
                return null;
            }
        }

        public async Task<NetPack> CallRpc<T>(T rid, ParseParam func) where T : Enum
        {
            // 128 is the initial buffer size. The op code is set before func writes its
            // parameters. An enum value outside 0–65535 makes Convert.ToUInt16 throw
            // OverflowException.
            NetPack pack = new NetPack(128);
            pack.OpCode = Convert.ToUInt16(rid);
            func(pack);

            return await (await this.transport)?.CallRpc(pack);
        }

        /// <summary>
        /// The timeout is passed as milliseconds minus one, so 5 seconds becomes 4999.
        /// </summary>
        public async Task<U> CallRpc<U, T>(string api, T requestObject, TimeSpan timeout)
        {
            var t = await transport.ConfigureAwait(false);
            // serialize request
            var json = JsonConvert.SerializeObject(requestObject);

            // call rpc
            var ret = await t.Call(api, json, (int)timeout.TotalMilliseconds - 1).ConfigureAwait(false);

            // deserialize
            var serializer = new JsonSerializer();
            using (StreamReader sr = new StreamReader(ret))
            using (var reader = new JsonTextReader(sr))
            {
                // The using blocks dispose the response stream once deserialization finishes.
                return serializer.Deserialize<U>(reader);
            }
        }

        public Task<U> CallRpc<U, T>(string api, T requestObject)
        {
            // TimeSpan.Zero gives 0 - 1 = -1, the same as Call's default timeoutMS.
            return this.CallRpc<U, T>(api, requestObject, TimeSpan.Zero);
        }

        /// <summary>
        /// async void: the caller cannot await this, and the header is applied only once the
        /// transport task completes. The collection initializer calls Add, so a name already
        /// present throws ArgumentException.
        /// </summary>
        public async void Header(string name, string value)
        {
            var t = await transport.ConfigureAwait(false);
            t.CustomHeaders = new Dictionary<string, string>(t.CustomHeaders) { { name, value } };
        }


    }

}
