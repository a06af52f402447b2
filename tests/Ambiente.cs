using System;
using System.IO;
using Evvalix;

namespace Testes
{
    /// <summary>
    /// Pasta temporária do programa (Base.AppPath), definida antes de qualquer uso da Conexao.
    /// </summary>
    public static class Ambiente
    {
        public static readonly string Pasta;

        static Ambiente()
        {
            Pasta = Path.Combine(Path.GetTempPath(), "testes_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Pasta);
            Base.AppPath = Pasta;
        }

        public static string Nova(string nome)
        {
            string p = Path.Combine(Pasta, nome + "_" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(p);
            return p;
        }
    }
}
