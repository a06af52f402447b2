using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Evvalix
{
    /// <summary>
    /// Registro de log em arquivos texto na pasta do programa
    /// </summary>
    public static class Log
    {
        static readonly object _trava = new object();
        static readonly Dictionary<string, string> _extensoes = new Dictionary<string, string>();
        static readonly string _programa = Assembly.GetEntryAssembly()?.GetName().Name ?? "Evvalix";

        /// <summary>
        /// Os registros do tipo informado vão para o arquivo de log com a extensão informada
        /// </summary>
        public static void SetExtensao(string tipo, string extensao, string descricao)
        {
            lock (_trava)
                _extensoes[tipo] = extensao;
        }

        /// <summary>
        /// Arquivo de log do tipo informado
        /// </summary>
        public static string Arquivo(string tipo = "")
        {
            lock (_trava)
                return Path.Combine(Base.AppPath, _programa + "." +
                    (_extensoes.TryGetValue(tipo ?? "", out string ext) ? ext : "log"));
        }

        public static void Add(string mensagem, string tipo = "")
        {
            lock (_trava)
            {
                try
                {
                    File.AppendAllText(Arquivo(tipo), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + tipo + "] " + mensagem + Environment.NewLine);
                }
                catch { }
            }
        }

        public static void Debug(string mensagem) => Add(mensagem, "DEBUG");
    }
}
