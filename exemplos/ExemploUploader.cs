/*
 * Prints every upload event, creates a temp file, and uploads it once by FTP and once by SSH,
 * printing each result and Uploader.LastMessage.
 */
using System;
using System.IO;
using MiviTor_Uploader;

namespace Exemplos
{
    static class ExemploUploader
    {
        public static void Executar()
        {
            // The progress counts are shown only once Enviado is above 0.
            Uploader.OnUpload += e => Console.WriteLine("  " + e.Status + " " + e.Mensagem + (e.Enviado > 0 ? " " + e.Enviado + "/" + e.Tamanho : ""));
            // The timestamp gives each run, down to the second, a new remote file name.
            string arquivo = Path.Combine(Path.GetTempPath(), "exemplo_uploader_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".7z");
            File.WriteAllText(arquivo, "Backup de exemplo " + DateTime.Now);

            bool ftp = Uploader.FTPUpload(arquivo, "127.0.0.2", "uploader", "ftp-stub", "clientes", false);
            Console.WriteLine("FTPUpload: " + ftp + " -> /srv/stubs/ftp/clientes/" + Path.GetFileName(arquivo) + " " + Uploader.LastMessage);

            bool ssh = Uploader.SSHUpload(arquivo, "exemplo", false);
            Console.WriteLine("SSHUpload: " + ssh + " -> ~Backups/uploads/exemplo/" + Path.GetFileName(arquivo) + " " + Uploader.LastMessage);
        }
    }
}
