/*
 * Tests the static Uploader's FTP and SSH uploads, checking the return values, the StatusUpload
 * events raised and that the server's copy matches the local bytes. NovoArquivo creates a uniquely
 * named file, and Observar wraps each call in a temporary OnUpload subscription. Failures are
 * judged by the false result and the static LastMessage text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MiviTor_Uploader;
using Xunit;

namespace Testes.GalteRo
{
    public partial class GalteRoTestes
    {
        static string NovoArquivo(int tamanho)
        {
            string a = Path.Combine(Ambiente.Nova("upload"), "bkp_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".7z");
            // Byte i holds i*7 truncated to a byte, so i = 40 stores 280 − 256 = 24. The varying
            // pattern lets the final byte comparison catch data that landed in the wrong place.
            File.WriteAllBytes(a, Enumerable.Range(0, tamanho).Select(i => (byte)(i * 7)).ToArray());
            return a;
        }

        static List<StatusUpload> Observar(Action acao, Action<UploadEventArgs> extra = null)
        {
            var vistos = new List<StatusUpload>();
            Uploader.UploadHandler h = e => { vistos.Add(e.Status); extra?.Invoke(e); };
            Uploader.OnUpload += h;
            // Unsubscribing in finally keeps this handler off the static event for later tests,
            // even when the action throws.
            try { acao(); }
            finally { Uploader.OnUpload -= h; }
            return vistos;
        }

        [Fact]
        public void G7_FTPUpload()
        {
            string arquivo = NovoArquivo(100000);
            bool ok = false, janela = false;
            // The callback sets janela only if an Evvalix WWindow form is open while Conectando is
            // reported, so that window must be visible during the connection.
            List<StatusUpload> vistos = Observar(() => ok = Uploader.FTPUpload(arquivo, "127.0.0.2", "uploader", "ftp-stub", "clientes", true, false),
                e => janela |= e.Status == StatusUpload.Conectando && Application.OpenForms.OfType<global::Evvalix.WWindow>().Any());
            Assert.True(ok, Uploader.LastMessage);
            Assert.Contains(StatusUpload.Conectando, vistos);
            Assert.True(janela);
            Assert.Equal(File.ReadAllBytes(arquivo), File.ReadAllBytes(Path.Combine("/srv/stubs/ftp/clientes", Path.GetFileName(arquivo))));
            Assert.Empty(Application.OpenForms.Cast<Form>());

            // With the last flag true, the call is expected to succeed for a path this test never
            // writes.
            Assert.True(Uploader.FTPUpload(Path.Combine(Ambiente.Pasta, "qualquer"), "127.0.0.2", "uploader", "ftp-stub", "clientes", false, true));

            string faltando = Path.Combine(Ambiente.Pasta, "nao_existe.7z");
            Assert.False(Uploader.FTPUpload(faltando, "127.0.0.2", "uploader", "ftp-stub", "clientes", false, false));
            Assert.Equal("Arquivo [" + faltando + "] inexistente", Uploader.LastMessage);

            Assert.False(Uploader.FTPUpload(NovoArquivo(10), "127.0.0.2", "uploader", "errada", "clientes", false, false));
            Assert.NotEmpty(Uploader.LastMessage);
        }

        [Fact]
        public void G8_SSHUpload_para_o_RalneTor()
        {
            Assert.True(Uploader.VerificarBinarios(true));
            Assert.True(File.Exists(Path.Combine(global::GalteRo.MiviTor.pathBase, "WinSCP.EXE")));

            string arquivo = NovoArquivo(300000);
            // A fresh client name gives each run its own remote folder, so the first upload cannot
            // hit an existing file.
            string cliente = "cliente_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            bool ok = false;
            var progresso = new List<long>();
            List<StatusUpload> vistos = Observar(() => ok = Uploader.SSHUpload(arquivo, cliente, true),
                e => { if (e.Status == StatusUpload.Enviando) progresso.Add(e.Enviado); });
            Assert.True(ok, Uploader.LastMessage);
            Assert.Equal(new[] { StatusUpload.Conectando, StatusUpload.Conectado, StatusUpload.Mensagem }, vistos.Take(3).ToArray());
            Assert.Equal(StatusUpload.Enviado, vistos.Last());
            // The last progress report must equal the full file size of 300000 bytes.
            Assert.Equal(300000, progresso.Last());
            string home = "/home/Backups/uploads/" + cliente;
            Assert.Equal(File.ReadAllBytes(arquivo), File.ReadAllBytes(Path.Combine(home, Path.GetFileName(arquivo))));

            // Uploading the same file again with the flag false must be refused rather than
            // replace the remote copy.
            Assert.False(Uploader.SSHUpload(arquivo, cliente, false));
            Assert.Equal("Arquivo já existente no host", Uploader.LastMessage);

            string semPermissao = "/home/Backups/uploads/" + cliente + "_root"; // pasta do root: Backups não grava
            Directory.CreateDirectory(semPermissao);
            Assert.False(Uploader.SSHUpload(arquivo, cliente + "_root", false));
            Assert.Empty(Directory.GetFiles(semPermissao));
        }
    }
}
