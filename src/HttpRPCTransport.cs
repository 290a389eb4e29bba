/*
 * Sends RPC requests as HTTP POSTs to a fixed base URL and returns each response body as an
 * in-memory stream positioned at its start. String payloads go out as UTF-8 JSON and stream
 * payloads as octet-stream. Both public overloads feed a private Call that adds an optional
 * timeout, then realCall, which builds the request, applies any Host override, and throws
 * RPCHttpRequestException with the body text on a non-success status. One HttpClient and handler
 * hold the proxy, client certificates and default headers, so changes to them affect every later
 * request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Debug = UnityEngine.Debug;

namespace BraroNia.RPC
{
    internal class HttpRPCTransport : RPCTransport
    {
        private readonly string serverURL;

        internal string OverrideHost { get; set; }

        internal readonly HttpClient InternalClient;

        internal override Dictionary<string, string> CustomHeaders
        {
            get
            {
                Dictionary<string, string> headers = new Dictionary<string, string>();
                // Returns a new dictionary, so editing it leaves the client unchanged; a header
                // with several values becomes one string joined by line breaks.
                foreach (KeyValuePair<string, IEnumerable<string>> keyValuePair in InternalClient.DefaultRequestHeaders)
                    headers.Add(keyValuePair.Key, string.Join(Environment.NewLine, keyValuePair.Value));
                return headers;
            }
            set
            {
                // Clearing first makes the setter replace all default headers rather than merge
                // with them.
                InternalClient.DefaultRequestHeaders.Clear();
                foreach (KeyValuePair<string, string> header in value)
                    InternalClient.DefaultRequestHeaders.Add(header.Key, header.Value);
            }
        }

        private readonly HttpClientHandler handler = new HttpClientHandler();

        // Handed on to the client's handler, which sends one when the server asks for it.
        internal X509CertificateCollection ClientCertificates
        {
            get { return handler.ClientCertificates; }
            // Setting appends to the handler's collection instead of replacing it, and null leaves
            // it unchanged.
            set { if (value != null) handler.ClientCertificates.AddRange(value); }
        }

        public HttpRPCTransport(string url, System.Net.IWebProxy proxy)
        {
            serverURL = url;
            // A proxy passed in takes precedence over RPCClient.GlobalProxy; with neither, the
            // handler keeps its default proxy settings.
            System.Net.IWebProxy proxyToUse = proxy ?? RPCClient.GlobalProxy;

            if (proxyToUse != null)
                handler.Proxy = proxyToUse;
            // The proxy must be on the handler before the client wraps it and sends its first
            // request.
            InternalClient = new HttpClient(handler);

            InternalClient.BaseAddress = new Uri(serverURL);
        }

        public override async Task<Stream> Call(string path, string payload, int timeoutMS)
        {
            // The await sits inside the using, so the buffer lives until the request has finished.
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(payload)))
                return await Call(path, "application/json", ms, timeoutMS).ConfigureAwait(false);
        }

        public override Task<Stream> Call(string path, Stream payload, int timeout) =>
            Call(path, "application/octet-stream", payload, timeout);

        private async Task<Stream> Call(string path, string contentType, Stream payload, int timeout)
        {
            // A timeout of zero or less sets no token here, though HttpClient's own Timeout still
            // applies.
            if (timeout > 0)
            {
                using (CancellationTokenSource cancelToken = new CancellationTokenSource(timeout))
                {
                    // Only a null result becomes TimeoutException; any exception from realCall
                    // propagates unchanged.
                    Stream stream = await realCall(path, contentType, payload, cancelToken.Token);
                    if (stream == null)
                        throw new TimeoutException("RPC timeout");

                    return stream;
                }
            }
            else
                return await realCall(path, contentType, payload);
        }

        private async Task<Stream> realCall(string path, string contentType, Stream payload,
            CancellationToken cancelToken = default(CancellationToken))
        {
            try
            {
                using (HttpRequestMessage requestMessage = new HttpRequestMessage())
                {
                    // Disposing the request also disposes this content and with it the caller's
                    // payload stream.
                    StreamContent streamContent = new StreamContent(content: payload, bufferSize: 65536);
                    streamContent.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(contentType);
                    requestMessage.Method = HttpMethod.Post;
                    requestMessage.Content = streamContent;
                    requestMessage.RequestUri = new Uri(path, UriKind.Relative);

                    // The connection still goes to BaseAddress; only the Host header names the
                    // override.
                    if (!string.IsNullOrWhiteSpace(OverrideHost))
                        requestMessage.Headers.Host = OverrideHost;

                    using (HttpResponseMessage res = await InternalClient
                        .SendAsync(requestMessage, cancelToken).ConfigureAwait(false))
                    {
                        Debug.Assert(res != null);
                        if (!res.IsSuccessStatusCode)
                        {
                            throw new RPCHttpRequestException(res.StatusCode, await res.Content.ReadAsStringAsync());
                        }

                        // Copying into memory keeps the body readable after the response is
                        // disposed, and Seek lets the caller read it from the start.
                        MemoryStream copyStream = new MemoryStream();
                        await res.Content.CopyToAsync(copyStream);
                        copyStream.Seek(0, SeekOrigin.Begin);
                        return copyStream;
                    }
                }
            }
            catch (HttpRequestException) when (cancelToken.IsCancellationRequested)
            {
                // Null signals a timeout to Call; without a token, IsCancellationRequested stays
                // false and the exception propagates.
                return null;
            }
        }

        public override string GetServerAddress()
        {
            return new Uri(serverURL).GetLeftPart(UriPartial.Authority);
        }
    }
}
