/*
 * Stand-in for the Crc32C.NET package (not served here): a HashAlgorithm computing
 * CRC-32C (Castagnoli, reflected polynomial 0x82F63B78), four-byte hash, most significant byte first (as the CRC is written in hex).
 */
using System.Security.Cryptography;

namespace Crc32C
{
    public class Crc32CAlgorithm : HashAlgorithm
    {
        static readonly uint[] tabela = new uint[256];
        uint crc;

        static Crc32CAlgorithm()
        {
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? (c >> 1) ^ 0x82F63B78u : c >> 1;
                tabela[i] = c;
            }
        }

        public Crc32CAlgorithm()
        {
            HashSizeValue = 32;
            Initialize();
        }

        public override void Initialize() => crc = 0xFFFFFFFFu;

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            for (int i = ibStart; i < ibStart + cbSize; i++)
                crc = tabela[(crc ^ array[i]) & 0xFF] ^ (crc >> 8);
        }

        protected override byte[] HashFinal()
        {
            uint v = crc ^ 0xFFFFFFFFu;
            return new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        }
    }
}
