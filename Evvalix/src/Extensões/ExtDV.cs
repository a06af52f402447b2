using System.Security.Cryptography;

namespace Evvalix.Extensões
{
    /// <summary>
    /// Módulo para a geração de Dígitos Verificadores
    /// </summary>
    public static class ExtDV
    {
        public enum TipoDV { Modulo11, Numerologia }


        /// <summary>
        /// Calcula o dígito verificador usando o algorítmo correspondente ao tipo tipo TipoDV
        /// </summary>
        /// <param name="numero">Número sem dígito verificador.</param>
        /// <param name="tipo">Tipo de cálculo do dígito a ser utilizado.</param>        
        /// <returns>Dígito verificador 0..9</returns>
        public static byte DV(this long numero, TipoDV tipo = TipoDV.Modulo11)
        {
            switch (tipo)
            {
                case TipoDV.Modulo11:
                    return DVModulo11(numero);
                case TipoDV.Numerologia:
                    return DVNumerologia(numero);
            }
            return 0;
        }

        /// <summary>
        /// Calcula o dígito verificador usando o algorítmo correspondente ao tipo tipo TipoDV
        /// </summary>
        /// <param name="numero">Número sem dígito verificador.</param>
        /// <param name="tipo">Tipo de cálculo do dígito a ser utilizado.</param>
        /// <returns>Dígito verificador 0..9</returns>
        public static byte DV(this int numero, TipoDV tipo = TipoDV.Modulo11) => DV((long)numero, tipo);

        private static byte DVModulo11(long num)
        {
            string snum = num.ToString();
            int soma = 0;
            for (int i = snum.Length - 1, peso = 2; i >= 0; i--)
            {
                soma += (byte)(snum[i] - '0') * peso;
                if (++peso > 9)
                    peso = 2;
            }
            var resto = soma % 11;
            if (resto == 0 || resto == 1)
                return 0;
            return (byte)(11 - resto);
        }

        private static byte DVNumerologia(long num)
        {
            string snum = num.ToString();
            while (snum.Length > 1)
            {
                var soma = 0;
                for (int i = 0; i < snum.Length; i++)
                    soma += (byte)(snum[i] - '0');
                snum = soma.ToString();
            }
            return (byte)(snum[0] - '0');
        }

        /// <summary>
        /// Verifica se o DV do número é válido.
        /// </summary>
        /// <param name="numero">Número inteiro contendo o DV.</param>
        /// <param name="tipo">Tipo de criação do DV</param>
        /// <returns>Verdadeiro se o DV for consistente.</returns>
        public static bool CheckDV(this long numero, TipoDV tipo = TipoDV.Modulo11)
        {
            string s = numero.ToString();
            if (s.Length < 2)
                return false;
            int dv =int.Parse(s[s.Length-1].ToString());
            return DV(long.Parse(s.Substring(0, s.Length - 1)), tipo) == dv;
        }
    }
}
