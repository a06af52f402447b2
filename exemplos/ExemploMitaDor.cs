/*
 * Writes a temp file and computes the MD5 of the machine's SSH host key. It uploads the file with
 * SSHUploadL.Upload using that key digest, then asks CheckArquivo whether the remote copy matches
 * the file's own MD5 in hex.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Evvalix.Extensões;
using MitaDor;

namespace Exemplos
{
    static class ExemploMitaDor
    {
        public static void Executar()
        {
            string arquivo = Path.Combine(Path.GetTempPath(), "exemplo_mitador.txt");
            File.WriteAllText(arquivo, "Backup de exemplo " + DateTime.Now);

            // Impressão digital (MD5) da chave do host SSH desta máquina, em bytes decimais separados por vírgula
            string blob = File.ReadAllText("/etc/ssh/ssh_host_ed25519_key.pub").Split(' ')[1];
            string md5Chave, md5Arquivo;
            using (MD5 md5 = MD5.Create())
            {
                // The second space-separated field of a .pub line is the base64 key blob; its
                // digest bytes are joined as decimals, for example "12,250,…".
                md5Chave = string.Join(",", md5.ComputeHash(Convert.FromBase64String(blob)));
                // Reusing md5 is fine: ComputeHash resets the hash state after each call.
                md5Arquivo = md5.ComputeHash(File.ReadAllBytes(arquivo)).Hexa();
            }

            bool ok = SSHUploadL.Upload(arquivo, "exemplo", true, md5Chave);
            // The remote path printed is built here from SSHUploadL.Home, not returned by Upload.
            Console.WriteLine("SSHUploadL.Upload: " + ok + " -> " + SSHUploadL.Home + "/exemplo/" + Path.GetFileName(arquivo));
            Console.WriteLine("CheckArquivo (MD5 " + md5Arquivo + "): " + SSHUploadL.CheckArquivo("exemplo", Path.GetFileName(arquivo), md5Arquivo));
        }
    }
}
