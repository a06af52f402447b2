/*
 * Signs string arrays by appending the lowercase SHA-1 hex of their concatenation, and uses that
 * to persist a Licença. Serialize writes six fields and their signature joined by '|', and
 * SaveToFile stores that text as Base64 of its ASCII bytes. LoadFromFile reverses this.
 * Unserialize splits the text, checks the signature and then each field in order, and copies
 * values into the Licença only after every check passes.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Evvalix.Extensões;

namespace Evvalix.Licenciamento
{
    /// <summary>
    /// Métodos para geração e verificação de licenças.
    /// </summary>
    public static class LicençaHelper
    {
        /// <summary>
        /// Adiciona uma chave verificadora.
        /// </summary>
        /// <param name="a">Texto a ser assinado.</param>
        /// <returns>Texto original mas com a chave verificadora no final.</returns>
        public static string[] Assina(this string[] a)
        {
            // Elements are joined with no separator and null counts as empty, so {"ab","c"} and
            // {"a","bc"} produce the same hash.
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < a.Length; i++)
                b.Append(a[i] ?? "");
            SHA1 s = SHA1.Create();
            byte[] hash = s.ComputeHash(Encoding.UTF8.GetBytes(b.ToString()));
            string stmp = "";
            for (int i = 0; i < hash.Length; i++)
                stmp += hash[i].ToString("x2");
            // Returns a new array one element longer, with the 40-character hex digest last. The
            // input array is left as it was.
            string[] res = new string[a.Length + 1];
            for (int i = 0; i < a.Length; i++)
                res[i] = a[i];
            res[a.Length] = stmp;
            return res;
        }

        /// <summary>
        /// Verifica se um texto tem a assinatura correta.
        /// </summary>
        /// <param name="s">Texto assinado</param>
        /// <returns>true se o texto foi assinados</returns>
        public static bool Assinado(this string[] s)
        {
            // At least one data element plus the signature is required.
            if ((s == null) || (s.Length < 2))
                return false;
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < s.Length - 1; i++)
                b.Append(s[i] ?? "");
            SHA1 sha = SHA1.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(b.ToString()));
            string stmp = "";
            for (int i = 0; i < hash.Length; i++)
                stmp += hash[i].ToString("x2");
            // Ordinal, case-sensitive comparison against the recomputed lowercase digest.
            return s[s.Length - 1] == stmp;
        }

        /// <summary>
        /// Geração de permissão de uso não disponível.
        /// </summary>
        /// <returns>Sempre false.</returns>
        public static bool Gerar(this Licença l,  DateTime dataLimite)
        {
            return false;
        }

        /// <summary>
        /// Carrega a licença de um arquivo.
        /// </summary>
        public static bool LoadFromFile(this Licença l, string nomeArquivo)
        {
            if (!File.Exists(nomeArquivo))
                return false;
            try
            {
                StringBuilder b = new StringBuilder();
                byte[] ByteToSerial = File.ReadAllBytes(nomeArquivo);
                // Keeps only Base64 alphabet characters, so line breaks, spaces and any other
                // bytes in the file are dropped before decoding.
                for (int i = 0; i < ByteToSerial.Length; i++)
                {
                    char ch = (char)ByteToSerial[i];
                    if (((ch >= 'A') && (ch <= 'Z')) ||
                        ((ch >= 'a') && (ch <= 'z')) ||
                        ((ch >= '0') && (ch <= '9')) ||
                        (ch == '+') || (ch == '/') || (ch == '='))
                        b.Append(ch);
                }
                string ss64 = b.ToString();
                string s = Encoding.ASCII.GetString(Convert.FromBase64String(ss64));
                // Any decoding or parsing exception, or a false result from Unserialize, ends in
                // false. The message from Unserialize is discarded.
                if (l.Unserialize(s, out string msg))
                    return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Grava a licença em um arquivo.
        /// </summary>
        public static bool SaveToFile(this Licença l, string nomeArquivo)
        {
            try
            {
                // Encoding.ASCII replaces any non-ASCII character with '?', so fields must be
                // ASCII for the saved signature to match the text read back.
                string s = Convert.ToBase64String(Encoding.ASCII.GetBytes(l.Serialize()));
                using (FileStream f = File.Create(nomeArquivo))
                {
                    f.Write(Encoding.ASCII.GetBytes(s), 0, Encoding.ASCII.GetByteCount(s));
                    f.Close();
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public static string Serialize(this Licença l)
        {
            // The signature is computed over the same six field strings written below, in the same
            // order, so Unserialize can recompute it from positions 0 to 5.
            string[] a = new string[] { l.Sistema, ((int)l.Restricoes).ToString(), l.Cliente, l.Documento, l.DataLimite.ToShortDateString(), l.HashHardware }.Assina();
            // A '|' inside any field changes the number of parts and makes Unserialize reject the
            // text.
            return l.Sistema + "|" + ((int)l.Restricoes) + "|" + l.Cliente + "|" + l.Documento + "|" + l.DataLimite.ToShortDateString() + "|" + l.HashHardware + "|" + a[a.Length - 1];
        }

        public static bool Unserialize(this Licença l, string serial, out string msg)
        {
            if (string.IsNullOrEmpty(serial))
            {
                msg = "String serializada vazia";
                return false;
            }
            string[] vals = serial.Split('|');
            // Expects six fields plus the signature.
            if (vals.Length != 7)
            {
                msg = "String serializada inválida";
                return false;
            }
            if (!vals.Assinado())
            {
                msg = "Assinatura inválida";
                return false;
            }
            // The local named cliente holds position 0, which Serialize fills from Sistema, and
            // the local named sistema holds position 2, filled from Cliente. The assignments at
            // the end put each value back into the property it came from.
            string cliente = vals[0];
            if (string.IsNullOrEmpty(cliente))
            {
                msg = "Nome do sistema inválido";
                return false;
            }
            if (!int.TryParse(vals[1], out var restricoes))
            {
                msg = "Restrições inválidas";
                return false;
            }
            RestriçõesLicença rest = (RestriçõesLicença)restricoes;
            bool emvalido = true;
            // Rejects the value when HasFlag finds none of the enum's declared values in it.
            foreach (RestriçõesLicença b in Enum.GetValues(typeof(RestriçõesLicença)))
                if (rest.HasFlag(b))
                {
                    emvalido = false;
                    break;
                }
            if (emvalido)
            {
                msg = "Sem restrições válidas";
                return false;
            }
            string sistema = vals[2];
            if (string.IsNullOrEmpty(sistema))
            {
                msg = "Nome do cliente é inválido";
                return false;
            }
            string documento = vals[3];
            // Accepts only a CPF or CNPJ whose check digits match.
            if (!documento.DocumentoValido())
            {
                msg = "Documento do cliente é inválido";
                return false;
            }
            // Requires exactly dd/MM/yyyy, so text from ToShortDateString round-trips only under a
            // culture whose short date pattern gives that form.
            if (!DateTime.TryParseExact(vals[4], "dd/MM/yyyy", System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var dataLimite))
            {
                msg = "Data de validade é inválida";
                return false;
            }
            string hashHardware = vals[5];
            if (string.IsNullOrEmpty(hashHardware))
            {
                msg = "Hash de hardware é inválido";
                return false;
            }
            // Nothing is assigned before this point, so a failed call leaves l unchanged.
            l.Sistema = cliente;
            l.Restricoes = rest;
            l.Cliente = sistema;
            l.Documento = documento;
            l.DataLimite = dataLimite;
            l.HashHardware = hashHardware;
            msg = "";
            return true;
        }
    }
}
