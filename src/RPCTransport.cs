using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO.Compression;
using ByteBuffer;

namespace BraroNia.RPC
{
	public abstract class RPCTransport
	{
        /// <summary>
        /// A reply's first four bytes, read in machine byte order, select its handling. This value
        /// marks a compressed body after the marker, and the next one marks a relogin.
        /// </summary>
        const uint Compress_Flag = 0x80000000;
        const uint ReLogin_Flag = 0xffffffff;

		/// <summary>
		/// Call the specified path, payload, timeoutMS and retryCount.
		//Throw exception when thest things happend
		/// </summary>
		/// <returns>The call.</returns>
		/// <param name="path">Path.</param>
		/// <param name="payload">Payload.</param>
		/// <param name="timeoutMS">Timeout M.</param>
		/// <exception cref="System.Net.WebException"> Protocol error, timeout or cacell.</exception>
		/// <exception cref="RPCHttpRequestException">When StatusCode not equal Statues.OK</exception>
		/// <exception cref="Exception">Uncaught exception during the server.</exception>
		public abstract Task<Stream> Call(string path, string payload, int timeoutMS = -1);
        public abstract Task<Stream> Call(string path, Stream payload, int timeoutMS = -1);
		public abstract string GetServerAddress();

        internal virtual Dictionary<String, string> CustomHeaders { get; set; }

		public async Task<NetPack> CallRpc(NetPack payload)
		{
			// Sends only the first Size bytes, because the buffer can be longer than the packed
			// content.
			using (var memStream = new MemoryStream(payload.Buffer, 0, (int)payload.Size)) {
                var ret = await this.Call("client_rpc", memStream).ConfigureAwait(false);
                using (MemoryStream ms = new MemoryStream())
                {
                    await ret.CopyToAsync(ms).ConfigureAwait(false);
                    return this._Decompress(ms.ToArray());
                }
            }
		}

        protected NetPack _Decompress(byte[] buf)
        {
            // Replies shorter than four bytes, or with any other leading value, are used whole.
            if(buf.Length >= 4)
            {
                if(Compress_Flag == BitConverter.ToUInt32(buf, 0))
                {
                    return new NetPack(ZipHelper.Decompress(buf, 4, buf.Length-4));
                }
                else if(ReLogin_Flag == BitConverter.ToUInt32(buf, 0))
                {
                    UnityEngine.Debug.LogError("...ReLogin...");
                    // A relogin reply yields null, which callers of CallRpc treat as no result.
                    return null;
                }
            }
            return new NetPack(buf);
        }
	}


}
