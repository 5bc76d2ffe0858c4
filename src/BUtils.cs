/*
 * Decodes a stored template: Base64 text to bytes, GZip-decompressed, read as UTF-8. Input that is
 * not valid Base64 throws FormatException.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BosBase
{
    public static class BUtils
    {
        // Stored templates are Base64 of GZip-compressed UTF-8 text.
        public static string AyDeCompress(ref string s)
        {
            using (GZipStream gz = new GZipStream(new MemoryStream(Convert.FromBase64String(s)), CompressionMode.Decompress))
            using (StreamReader r = new StreamReader(gz, Encoding.UTF8))
                return r.ReadToEnd();
        }
    }
}
