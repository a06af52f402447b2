using System.IO;

namespace GalteRo.Properties
{
    /// <summary>
    /// Binários embutidos no assembly (pasta Resources do projeto)
    /// </summary>
    internal static class Resources
    {
        private static byte[] Ler(string nome)
        {
            using (Stream s = typeof(Resources).Assembly.GetManifestResourceStream("GalteRo.Resources." + nome))
            using (var m = new MemoryStream())
            {
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        /// <summary>7z.exe (console)</summary>
        internal static byte[] _7zExe => Ler("7z.exe");

        /// <summary>7zg.exe (com janela)</summary>
        internal static byte[] _7zgExe => Ler("7zg.exe");

        /// <summary>7z.dll</summary>
        internal static byte[] _7zDll => Ler("7z.dll");

        /// <summary>Executável do serviço MiviTorSvc</summary>
        internal static byte[] MiviTorSvc => Ler("MiviTorSvc.exe");

        /// <summary>Arquivo 7z com o WinSCP.EXE</summary>
        internal static byte[] WinSCP => Ler("WinSCP.7z");
    }
}
