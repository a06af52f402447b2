using System;
using System.IO;

namespace Evvalix
{
    /// <summary>
    /// Dados básicos da aplicação em execução
    /// </summary>
    public static class Base
    {
        /// <summary>
        /// Pasta do programa (onde ficam o db.sqlite e os logs)
        /// </summary>
        public static string AppPath { get; set; } = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        /// <summary>
        /// Usuário logado no sistema
        /// </summary>
        public static LoginUser LoginUser;
    }
}
