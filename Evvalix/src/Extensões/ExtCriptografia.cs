/*
 * Builds checksums and hex digests of text and bytes. CRC32C values come from Crc32CAlgorithm and
 * are either folded into an int or written as eight lowercase hex characters, and MD5 digests go
 * through the same hex helper. AddHash, HashOK and NoHash treat the last eight characters of a
 * string as the CRC32C hex of the text before them. A string stamped by AddHash is therefore
 * accepted by HashOK and stripped back by NoHash.
 */
using Crc32C;
using System.Security.Cryptography;
using System.Text;

namespace Evvalix.Extensões
{
    public static class ExtCriptografia
    {
        /// <summary>
        /// Cria um CRC32C da <paramref name="s"/> (padrão ISCSI).
        /// </summary>
        public static int ToCRC(this string s)
        {
            // Null and empty text both give 0 without hashing.
            if (string.IsNullOrEmpty(s))
                return 0;
            return Encoding.UTF8.GetBytes(s ?? "").ToCRC();
        }

        /// <summary>
        /// Cria um CRC32C do <paramref name="b"/> (padrão ISCSI).
        /// </summary>
        public static int ToCRC(this byte[] b)
        {
            using (Crc32CAlgorithm crc = new Crc32CAlgorithm())
            {
                byte[] val = crc.ComputeHash(b);
                int p = 0;
                // Assembles the hash bytes little-endian, so bytes {0x01, 0x02, 0x03, 0x04} give
                // 0x04030201. A last byte of 0x80 or more makes the result negative.
                for (int i = 0; i < val.Length; i++)
                    p += val[i] << (8 * i);
                return p;
            }
        }

        public static string Hexa(this byte[] r)
        {
            if (r is null)
                return "";
            string s = "";
            for (int i = 0; i < r.Length; i++)
                s += r[i].ToString("x2");
            return s;
        }

        /// <summary>
        /// Cria um hash MD5 de uma string.
        /// </summary>
        public static string ToMD5(this string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            var r = System.Text.Encoding.UTF8.GetBytes(s ?? "");
#pragma warning disable CA5351 // Não use Criptografia Quebrada
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(r).Hexa();
            }
#pragma warning restore CA5351 // Não use Criptografia Quebrada
        }

        public static string AddHash(this string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            else if (s.HashOK())
                return s;
            // Text that already ends in its own valid suffix is returned as it is, so calling
            // AddHash twice appends only once.
            return s + s.CRCHash();
        }

        public static string CRCHash(this string s)
        {
            using (Crc32CAlgorithm cryptoTransformSHA1 = new Crc32CAlgorithm())
            {
                var r = System.Text.Encoding.UTF8.GetBytes(s ?? "");
                return cryptoTransformSHA1.ComputeHash(r).Hexa();
            }
        }

        public static bool HashOK(this string s)
        {
            if (string.IsNullOrEmpty(s))
                return true;
            // Text shorter than 8 characters cannot hold a suffix. Text of exactly 8 characters is
            // checked against the CRC hex of the empty string. The comparison is ordinal and
            // case-sensitive, so an uppercase suffix fails.
            if (s.Length < 8)
                return false;
            char[] r = s.ToCharArray();
            string s1 = new string(r, 0, r.Length - 8);
            return s.Substring(s.Length - 8, 8) == CRCHash(s1);
        }

        public static string NoHash(this string s)
        {
            // Text without a valid suffix comes back unchanged, so only a matching 8-character
            // tail is removed.
            if (string.IsNullOrEmpty(s) || !s.HashOK())
                return s;
            char[] r = s.ToCharArray();
            return new string(r, 0, r.Length - 8);
        }

    }
}
