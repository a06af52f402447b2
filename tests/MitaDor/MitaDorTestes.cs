/*
 * Tests the MitaDor upload classes. SSHUploadL sends files over SFTP, refuses a server whose key
 * digest doesn't match, and verifies remote copies by MD5, while TransfFTP runs its whole FTPS
 * transfer inside its constructor. Each test writes a uniquely named local file, uploads it and
 * reads the result straight from the server's folder. GUI dialogs are answered through a Dialogo
 * predicate, and FTP outcomes are also checked in the Evvalix log text.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Evvalix;
using Evvalix.Extensões;
using MitaDor;
using Xunit;

namespace Testes.MitaDor
{
    /// <summary>Só observa se a janela do TransfFTP apareceu (o construtor faz todo o envio).</summary>
    class TransfFTPObservada : TransfFTP
    {
        public bool Mostrada;

        public TransfFTPObservada(string arquivo, string host, string usuario, string senha, string pasta, string cliente)
            : base(arquivo, host, usuario, senha, pasta, cliente) { }

        protected override void OnVisibleChanged(EventArgs e)
        {
            // OR-ing keeps Mostrada true once the form has been visible, even if it is hidden
            // again afterwards.
            Mostrada |= Visible;
            base.OnVisibleChanged(e);
        }
    }

    public class MitaDorTestes
    {
        /// <summary>MD5 da chave pública do servidor SSH, como bytes decimais separados por vírgula.</summary>
        static string ChaveServidor()
        {
            // The code takes the base64 field after the first space of the key line and hashes its
            // decoded bytes. A digest starting 10, 255 becomes "10,255,…", which is the form
            // Upload takes as its key argument.
            string blob = File.ReadAllText("/etc/ssh/ssh_host_ed25519_key.pub").Split(' ')[1];
            using (MD5 md5 = MD5.Create())
                return string.Join(",", md5.ComputeHash(Convert.FromBase64String(blob)));
        }

        static string Arquivo(string conteudo)
        {
            string a = Path.Combine(Ambiente.Nova("envio"), "bkp_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".txt");
            File.WriteAllText(a, conteudo);
            return a;
        }

        /// <summary>
        /// Returns an empty string when no log file exists, so the Contains checks fail as
        /// assertions instead of throwing.
        /// </summary>
        static string Log() => File.Exists(global::Evvalix.Log.Arquivo()) ? File.ReadAllText(global::Evvalix.Log.Arquivo()) : "";

        [Fact]
        public void M1_M2_Upload_SFTP_e_verificacao_MD5()
        {
            string arquivo = Arquivo("conteúdo do backup " + DateTime.Now.Ticks);
            string pasta = "cliente_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string chave = ChaveServidor();
            bool ok;
            // The predicate leaves UploadBKP forms alone and answers any other dialog with OK. A
            // GUI upload is expected to raise exactly one such dialog.
            using (var d = new Dialogo(f => !(f is UploadBKP) && Dialogo.OK(f)))
            {
                ok = SSHUploadL.Upload(arquivo, pasta, true, chave);
                Assert.Equal(1, d.Respondidas);
            }
            Assert.True(ok);
            string remoto = Path.Combine("/Backup/MiviTorUploads", pasta, Path.GetFileName(arquivo));
            Assert.Equal(File.ReadAllText(arquivo), File.ReadAllText(remoto));
            Assert.Empty(Application.OpenForms.Cast<Form>());

            string md5;
            using (MD5 m = MD5.Create())
                md5 = m.ComputeHash(File.ReadAllBytes(arquivo)).Hexa();
            Assert.True(SSHUploadL.CheckArquivo(pasta, Path.GetFileName(arquivo), md5));
            Assert.False(SSHUploadL.CheckArquivo(pasta, Path.GetFileName(arquivo), "0" + md5.Substring(1)));
            Assert.False(SSHUploadL.CheckArquivo(pasta, "nao_existe.txt", md5));

            // Keys renders each byte as two uppercase hex digits plus a space: 10 → "0A ", 255 →
            // "FF ", 16 → "10 ".
            Assert.Equal("0A FF 10 ", SSHUploadL.Keys(new byte[] { 10, 255, 16 }));
        }

        [Fact]
        public void M1_Upload_sem_GUI_arquivo_aberto_e_arquivo_faltando()
        {
            string arquivo = Arquivo("aberto por outro programa");
            string pasta = "cliente_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            using (var d = new Dialogo(f => !(f is UploadBKP) && Dialogo.OK(f)))
            {
                // The file stays open with read sharing during the upload, so Upload must read it
                // while another handle holds it.
                using (File.Open(arquivo, FileMode.Open, FileAccess.Read, FileShare.Read))
                    Assert.True(SSHUploadL.Upload(arquivo, pasta, false, ChaveServidor()));
                // With the GUI flag false, no dialog may be answered.
                Assert.Equal(0, d.Respondidas);
            }
            Assert.Equal(File.ReadAllText(arquivo), File.ReadAllText(Path.Combine("/Backup/MiviTorUploads", pasta, Path.GetFileName(arquivo))));

            Assert.False(SSHUploadL.Upload(Path.Combine(Ambiente.Pasta, "nao_existe.7z"), pasta, false, ChaveServidor()));
            Assert.Empty(Application.OpenForms.Cast<Form>());
        }

        [Fact]
        public void M1_Chave_do_host_errada_e_recusada()
        {
            // Sixteen values match the length of an MD5 digest but not the server's key, so the
            // upload must be refused.
            string chave = string.Join(",", Enumerable.Repeat("1", 16));
            using (var d = new Dialogo(f => Dialogo.OK(f)))
            {
                Assert.False(SSHUploadL.Upload(Arquivo("x"), "recusado", false, chave));
                Assert.Equal(0, d.Respondidas);
            }
            // A refused key must stop the upload before the remote folder is created.
            Assert.False(Directory.Exists("/Backup/MiviTorUploads/recusado"));
        }

        [Fact]
        public void M3_TransfFTP_envia_por_FTPS()
        {
            string arquivo = Arquivo(new string('z', 10000));
            using (var f = new TransfFTPObservada(arquivo, "localhost", "mitador", "ftps-stub", "clientes", "cliente1"))
                Assert.True(f.Mostrada);
            string remoto = Path.Combine("/srv/stubs/ftps/clientes", Path.GetFileName(arquivo));
            Assert.Equal(10000, new FileInfo(remoto).Length);
            Assert.Contains("Upload finalizado com sucesso!, arquivo remoto: ftp://localhost/clientes/" + Path.GetFileName(arquivo), Log());
        }

        [Fact]
        public void M3_TransfFTP_erros()
        {
            string faltando = Path.Combine(Ambiente.Pasta, "nao_existe.zip");
            using (var f = new TransfFTPObservada(faltando, "localhost", "mitador", "ftps-stub", "clientes", "c"))
            {
                // A missing file makes EnviarArquivo return false without the window ever being
                // shown.
                Assert.False(f.EnviarArquivo());
                Assert.False(f.Mostrada);
            }
            Assert.Contains("Arquivo para upload não encontrado. arquivo " + faltando, Log());

            string arquivo = Arquivo("abc");
            // The empty using block is enough because the constructor attempts the transfer. A
            // wrong password must leave no remote file and must write an error entry to the log.
            using (var f = new TransfFTP(arquivo, "localhost", "mitador", "senha-errada", "clientes", "c"))
            {
            }
            Assert.False(File.Exists(Path.Combine("/srv/stubs/ftps/clientes", Path.GetFileName(arquivo))));
            Assert.Contains("[-erro] Erro:", Log());
        }
    }
}
