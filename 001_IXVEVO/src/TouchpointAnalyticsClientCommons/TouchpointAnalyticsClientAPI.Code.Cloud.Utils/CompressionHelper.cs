using System.IO;
using System.IO.Compression;
using System.Text;

namespace TouchpointAnalyticsClientAPI.Code.Cloud.Utils
{
    /// <summary>
    /// GZip compression of upload payloads.
    /// </summary>
    public static class CompressionHelper
    {
        /// <summary>
        /// Writes the GZip of the input (from its current position) to the output.
        /// </summary>
        public static void Compress(Stream input, Stream output)
        {
            using (var gzip = new GZipStream(output, CompressionMode.Compress, true))
            {
                input.CopyTo(gzip);
            }
        }

        /// <summary>
        /// The GZip of the UTF-8 text, base64-encoded.
        /// </summary>
        public static string CompressToBase64(string text)
        {
            using (var input = new MemoryStream(Encoding.UTF8.GetBytes(text ?? string.Empty)))
            using (var output = new MemoryStream())
            {
                Compress(input, output);
                return System.Convert.ToBase64String(output.ToArray());
            }
        }
    }
}
