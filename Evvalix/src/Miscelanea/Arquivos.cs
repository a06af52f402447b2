using System;
using System.IO;

namespace Evvalix.Miscelanea
{
    public static class Arquivos
    {
        /// <summary>
        /// true se o texto é um caminho de pasta bem formado (absoluto, sem caracteres inválidos)
        /// </summary>
        public static bool NomePastaValida(string pasta)
        {
            if (string.IsNullOrWhiteSpace(pasta) || pasta.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                return false;
            try
            {
                return Path.IsPathRooted(pasta) && Path.GetFullPath(pasta).Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
