using System;
using System.Data.SQLite;
using System.Data.SqlTypes;
using System.IO;
using System.IO.Compression;
using System.Text;
using static System.Math;
using static System.IO.Directory;
using static System.IO.File;
using static System.IO.Path;
using System.Windows.Forms;
using static System.Reflection.MethodBase;
using System.Reflection;
using System.Linq;
using System.Data;
using System.Security.Cryptography;
using System.Management;
using Json.Net;
using Evvalix.Extensões;

namespace Evvalix.Extensões
{
    public static class ExtCompactação
    {
        /// <summary>
        /// Descomprime dados no formato binário GZip para uma string.
        /// </summary>
        public static string FromGZip(this byte[] compressedData, Encoding encoding = null)
        {
            using (GZipStream gZipStream = new GZipStream(new MemoryStream(compressedData), CompressionMode.Decompress))
            {
                const int size = 4096;
                byte[] buffer = new byte[size];
                using (MemoryStream memory = new MemoryStream())
                {
                    int count = 0;
                    do
                    {
                        count = gZipStream.Read(buffer, 0, size);
                        if (count > 0)
                        {
                            memory.Write(buffer, 0, count);
                        }
                    }
                    while (count > 0);
                    byte[] bin = memory.ToArray();
                    return (encoding ?? Encoding.UTF8).GetString(bin);
                }
            }
        }

        /// <summary>
        /// Comprime a string (UTF-8) no formato binário GZip.
        /// </summary>
        public static byte[] ToGZip(this string text)
        {
            byte[] input = Encoding.UTF8.GetBytes(text);
            MemoryStream memoryStream = new MemoryStream();
            using (GZipStream gZip = new GZipStream(memoryStream, CompressionLevel.Optimal, true))
            {
                gZip.Write(input, 0, input.Length);
            }
            memoryStream.Position = 0;
            var compressedData = new byte[memoryStream.Length];
            memoryStream.Read(compressedData, 0, compressedData.Length);
            return compressedData;
        }
    }
}
