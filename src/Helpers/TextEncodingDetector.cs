using System;
using System.IO;
using System.Text;

namespace CEActZoneSelection.Helpers
{
    public static class TextEncodingDetector
    {
        /// <summary>
        /// The encoding of a text file: the one its byte order mark names, else UTF-8 when its bytes
        /// are valid UTF-8, else Latin-1 (the encoding the zone selection lists were saved in).
        /// </summary>
        public static Encoding DetectFileEncoding(string fileName)
        {
            byte[] bytes = File.ReadAllBytes(fileName);

            foreach (Encoding withBom in new Encoding[] { Encoding.UTF8, Encoding.UTF32, Encoding.Unicode, Encoding.BigEndianUnicode })
            {
                byte[] preamble = withBom.GetPreamble();
                if (bytes.Length >= preamble.Length && bytes.AsSpan(0, preamble.Length).SequenceEqual(preamble))
                {
                    return withBom;
                }
            }

            try
            {
                new UTF8Encoding(false, true).GetString(bytes);
                return new UTF8Encoding(false);
            }
            catch (DecoderFallbackException)
            {
                return Encoding.Latin1;
            }
        }
    }
}
