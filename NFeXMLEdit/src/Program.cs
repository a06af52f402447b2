using System;
using System.Windows.Forms;

namespace NFeXMLEdit
{
    static class Program
    {
        /// <summary>
        /// Abre o XML da NF-e informado na linha de comando (ou escolhido na janela)
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormPrincipal(args.Length > 0 ? args[0] : null));
        }
    }
}
