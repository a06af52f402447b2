/*
 * Groups GZip compression of text, small text conversions, the TipoDocumento result enum, and
 * Windows Forms message boxes with file helpers. The compression pair is symmetric: ToGZip always
 * encodes UTF-8, and FromGZip decodes UTF-8 unless another encoding is passed. The file helpers in
 * Funcoes catch every exception and pass the operation name, paths and message to Log.Add. They
 * then report failure as false instead of throwing.
 */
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
                        // Reads up to 4096 decompressed bytes per pass and stops when Read returns
                        // 0, which marks the end of the stream. The total decompressed size is not
                        // limited.
                        count = gZipStream.Read(buffer, 0, size);
                        if (count > 0)
                        {
                            memory.Write(buffer, 0, count);
                        }
                    }
                    while (count > 0);
                    byte[] bin = memory.ToArray();
                    // A null encoding falls back to UTF-8, which matches what ToGZip writes.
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
            // leaveOpen is true so memoryStream stays usable after the GZip stream is disposed.
            // Disposing the GZip stream first writes the remaining compressed data and footer,
            // which is why the read happens after the using block.
            using (GZipStream gZip = new GZipStream(memoryStream, CompressionLevel.Optimal, true))
            {
                gZip.Write(input, 0, input.Length);
            }
            // Rewinds before copying the whole stream into the result array.
            memoryStream.Position = 0;
            var compressedData = new byte[memoryStream.Length];
            memoryStream.Read(compressedData, 0, compressedData.Length);
            return compressedData;
        }
    }
}

namespace Evvalix.Extensões
{
    public static class ExtTexto
    {
        /// <summary>
        /// Retorna apenas os dígitos da string.
        /// </summary>
        public static string SomenteNumeros(this string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            // char.IsDigit also accepts non-ASCII Unicode decimal digits. For example,
            // "123.456-78" gives "12345678".
            return new string(s.Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// Converte o texto de uma data em DateTime (DateTime.MinValue se não for uma data).
        /// </summary>
        public static DateTime ToDateTime(this string s)
        {
            // Parses with the current culture; null or unparseable text gives DateTime.MinValue.
            return DateTime.TryParse(s, out DateTime d) ? d : DateTime.MinValue;
        }

        /// <summary>
        /// Valor com ponto como separador decimal.
        /// </summary>
        public static string ToInvariantString(this decimal d) => d.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Texto do atributo [Description] do membro do enum (ou seu nome).
        /// </summary>
        public static string Description(this Enum e)
        {
            // A combined flags value or an undefined number has no field of that name, so f is
            // null and the plain ToString text is returned.
            FieldInfo f = e.GetType().GetField(e.ToString());
            var d = f?.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false).FirstOrDefault() as System.ComponentModel.DescriptionAttribute;
            return d?.Description ?? e.ToString();
        }
    }

    /// <summary>
    /// Result of ExtDocumentos.Documento: CPF for 11 digits and CNPJ for 14, each with an invalid
    /// variant when the check digits do not match, and Erro for any other length.
    /// </summary>
    public enum TipoDocumento { CPF, CPFInvalido, CNPJ, CNPJInvalido, Erro }
}

namespace Evvalix
{
    /// <summary>
    /// Mensagens ao usuário e funções de arquivos
    /// </summary>
    public static class Funcoes
    {
        public static void Erro(string mensagem, string titulo = null, IWin32Window janela = null)
        {
            // A null janela shows the box without an owner window.
            MessageBox.Show(janela, mensagem, titulo ?? "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void Mensagem(string mensagem, string titulo = null)
        {
            MessageBox.Show(mensagem, titulo ?? "Mensagem", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static bool Sim(string pergunta, string titulo = null, bool padraoSim = true)
        {
            // Button1 is Yes, so padraoSim decides whether pressing Enter answers yes or no.
            return MessageBox.Show(pergunta, titulo ?? "Confirmação", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                padraoSim ? MessageBoxDefaultButton.Button1 : MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        public static bool CriaPasta(string pasta)
        {
            try
            {
                // CreateDirectory does nothing when the folder already exists, so an existing
                // folder also returns true.
                System.IO.Directory.CreateDirectory(pasta);
                return System.IO.Directory.Exists(pasta);
            }
            catch (Exception ex)
            {
                Log.Add("CriaPasta " + pasta + ": " + ex.Message);
                return false;
            }
        }

        public static bool TryCopy(string origem, string destino)
        {
            try
            {
                // Overwrites an existing destination file.
                System.IO.File.Copy(origem, destino, true);
                return true;
            }
            catch (Exception ex)
            {
                Log.Add("TryCopy " + origem + " -> " + destino + ": " + ex.Message);
                return false;
            }
        }

        public static bool TryDelete(string arquivo)
        {
            try
            {
                // A missing file also counts as success.
                if (System.IO.File.Exists(arquivo))
                    System.IO.File.Delete(arquivo);
                return true;
            }
            catch (Exception ex)
            {
                Log.Add("TryDelete " + arquivo + ": " + ex.Message);
                return false;
            }
        }
    }
}
