using Evvalix.Extensões;
using System;


namespace Evvalix.Extensões
{
    /// <summary>
    /// Métodos de extensão para números documentos (CPF, CNPJ, etc.)
    /// </summary>
    public static class ExtDocumentos
    {

        /// <summary>
        /// Verifica o tipo de um número de documento.
        /// </summary>
        /// <param name="NumDoc">String com o número do documento.</param>
        /// <returns>Tipo de documento.</returns>
        public static TipoDocumento Documento(this string NumDoc)
        {
            NumDoc = NumDoc.SomenteNumeros();
            if (NumDoc.Length == 11)
            {
                // CPF
                int[] peso1 = { 10, 9, 8, 7, 6, 5, 4, 3, 2 };
                int[] peso2 = { 11, 10, 9, 8, 7, 6, 5, 4, 3, 2 };
                string tmp = NumDoc.Substring(0, 9);
                int soma = 0;
                for (int i = 0; i < 9; i++)
                    soma += int.Parse(tmp[i].ToString()) * peso1[i];
                int resto = soma % 11;
                resto = resto < 2 ? 0 : 11 - resto;
                string tmp2 = resto.ToString();
                tmp += tmp2;
                soma = 0;
                for (int i = 0; i < 10; i++)
                    soma += int.Parse(tmp[i].ToString()) * peso2[i];
                resto = soma % 11;
                resto = resto < 2 ? 0 : 11 - resto;
                tmp2 += resto.ToString();
                if (NumDoc.EndsWith(tmp2, StringComparison.Ordinal))
                    return TipoDocumento.CPF;
                return TipoDocumento.CPFInvalido;
            }
            else if (NumDoc.Length == 14)
            {
                // CNPJ
                int[] peso1 = { 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
                int[] peso2 = { 6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
                int soma;
                int resto;
                string tmp2;
                string tmp = NumDoc.Substring(0, 12);
                soma = 0;
                for (int i = 0; i < 12; i++)
                    soma += int.Parse(tmp[i].ToString()) * peso1[i];
                resto = soma % 11;
                resto = resto < 2 ? 0 : 11 - resto;
                tmp2 = resto.ToString();
                tmp += tmp2;
                soma = 0;
                for (int i = 0; i < 13; i++)
                    soma += int.Parse(tmp[i].ToString()) * peso2[i];
                resto = soma % 11;
                resto = resto < 2 ? 0 : 11 - resto;
                tmp2 += resto.ToString();
                if (NumDoc.EndsWith(tmp2, StringComparison.Ordinal))
                    return TipoDocumento.CNPJ;
                return TipoDocumento.CNPJInvalido;
            }
            return TipoDocumento.Erro;
        }

        /// <summary>
        /// Formata um número de documento CPF ou CNPJ.
        /// </summary>
        /// <param name="NumDoc">String com o número do documento, sem formatação</param>
        /// <param name="IncluiDescricao">Incluir no texto a palavra CPF: ou CNPJ:</param>
        /// <returns>TIpo de documento formatado</returns>
        public static string Documento(this string NumDoc, bool IncluiDescricao = false)
        {
            string tmp = NumDoc.SomenteNumeros();
            string mascara;
            string prefix;
            switch (tmp.Length)
            {
                case 11:
                    prefix = IncluiDescricao ? "CPF:" : "";
                    mascara = "{0:000\\.000\\.000\\-00}";
                    break;
                case 14:
                    prefix = IncluiDescricao ? "CNPJ:" : "";
                    mascara = "{0:00\\.000\\.000\\/0000\\-00}";
                    break;
                default:
                    prefix = IncluiDescricao ? "Documento:" : "";
                    mascara = "";
                    return prefix + NumDoc;
            }
            return prefix + string.Format(mascara, long.Parse(tmp));
        }

        /// <summary>
        /// Verifica se o número do documento é válido (módulo 11).
        /// </summary>
        /// <param name="NumDoc">String contendo o número do documento.</param>
        /// <returns>Booleano</returns>
        public static bool DocumentoValido(this string NumDoc) 
            => (NumDoc.Documento() == TipoDocumento.CNPJ) || (NumDoc.Documento() == TipoDocumento.CPF);
    }
}
