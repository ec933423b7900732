using System;
using System.Text;

namespace MoriaModLauncher
{
    internal static class EmbeddedKey
    {
        // The key is stored in shredded pieces that reassemble by plain
        // concatenation and are unmasked at runtime. Empty here: a development build without
        // an embedded token.
        private static readonly string[] KeyPieces = new string[] { "", "" };
        private static readonly string[] MaskPieces = new string[] { "" };

        public static string Get()
        {
            // Pieces are joined before decoding, so a split need not fall on a Base64 group;
            // invalid joined text throws FormatException.
            var cipher = Convert.FromBase64String(String.Concat(KeyPieces));
            var mask = Convert.FromBase64String(String.Concat(MaskPieces));
            var output = new byte[cipher.Length];
            for (int i = 0; i < cipher.Length; i++)
                output[i] = (byte)(cipher[i] ^ mask[i % mask.Length] ^ ((i * 31 + 7) & 0xFF));
            return Encoding.UTF8.GetString(output);
        }
    }
}
