using System.IO;
using System.IO.Compression;

namespace BraroNia.RPC
{
    internal static class ZipHelper
    {
        /// <summary>
        /// Unpacks count gzip-compressed bytes of buf, starting at offset.
        /// </summary>
        public static byte[] Decompress(byte[] buf, int offset, int count)
        {
            using (GZipStream gz = new GZipStream(new MemoryStream(buf, offset, count), CompressionMode.Decompress))
            using (MemoryStream dst = new MemoryStream())
            {
                gz.CopyTo(dst);
                return dst.ToArray();
            }
        }
    }
}
