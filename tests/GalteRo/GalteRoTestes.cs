/*
 * Tests the backup program's parts: the Config singleton read from mivitor.xml, the weekday
 * schedule and backup trigger settings. It also tests 7-Zip compression and extraction, backup
 * telemetry and the check for an installed service. A static constructor writes the configuration
 * file before any test runs, and several tests answer modal windows through Dialogo. Some tests
 * change shared files in the program folder or a static host setting, and these are restored or
 * removed before the test ends.
 */
using Evvalix.Extensões;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using GalteRo;
using TimeTelemetria;
using Xunit;

namespace Testes.GalteRo
{
    public partial class GalteRoTestes
    {
        /// <summary>mivitor.xml gravado uma vez, antes do primeiro Config.Instancia() do processo.</summary>
        static GalteRoTestes()
        {
            // Config.Instancia is expected to read this file only on its first call. That is why
            // the file is written in the static constructor, before any test can create the
            // instance.
            Directory.CreateDirectory(global::GalteRo.MiviTor.pathBase);
            // The proxy password is stored as Base64 of DPAPI-protected bytes for the local
            // machine; Config must unprotect it back to "segredo".
            string senha = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes("segredo"), null, DataProtectionScope.LocalMachine));
            File.WriteAllText(Path.Combine(global::GalteRo.MiviTor.pathBase, "mivitor.xml"),
                "<MiviTor><Compact><qtd>5</qtd><pct>0.75</pct></Compact><Base><BasePadrao>C</BasePadrao><QtdManter>dez</QtdManter></Base>" +
                "<RalneTor><Cliente>Loja Exemplo</Cliente><Desenvolvimento>false</Desenvolvimento></RalneTor>" +
                "<Proxy><ProxyHabilitado>false</ProxyHabilitado><ProxyHost>proxy.local</ProxyHost><ProxyUser>usuario</ProxyUser>" +
                "<ProxyPassword>" + senha + "</ProxyPassword></Proxy></MiviTor>");
        }

        [Fact]
        public void G1_Config_le_arquivo_e_padroes()
        {
            // Values absent from the file fall back to defaults: port 8080, the HTTP method and a
            // null FTP host.
            Config c = Config.Instancia();
            Assert.Equal(5, c.Quantidade);
            Assert.Equal(0.75, c.PctCompactado);
            Assert.Equal("C", c.BasePadrao);
            Assert.Equal("Loja Exemplo", c.Cliente);
            Assert.False(c.Desenvolvimento);
            Assert.Equal(10, c.QtdManter); // "dez" no arquivo não converte: fica o padrão
            Assert.Equal(8080, c.ProxyPort);
            Assert.Equal(ProxyMethod.HTTP, c.ProxyMetodo);
            Assert.Equal("segredo", c.ProxyPassword);
            Assert.Null(c.FTPHost);

            // ProxyData.Load takes the same proxy settings; Ativo follows ProxyHabilitado, which
            // is false in the file.
            var p = new ProxyData();
            p.Load();
            Assert.False(p.Ativo);
            Assert.Equal(new object[] { ProxyMethod.HTTP, "proxy.local", 8080, "usuario", "segredo" }, new object[] { p.Metodo, p.Host, p.Port, p.Username, p.Password });
        }

        [Fact]
        public void G2_AgendaRalneTor()
        {
            // Each digit is a weekday, with 1 as Sunday and 7 as Saturday, so 246 selects Monday,
            // Wednesday and Friday.
            var a = new AgendaRalneTor(246);
            Assert.Equal(new[] { false, true, false, true, false, true, false }, new[] { a.Domingo, a.Segunda, a.Terca, a.Quarta, a.Quinta, a.Sexta, a.Sabado });
            Assert.Equal("246", a.AsInt);
            // Each day abbreviation ends with a space, the last one included.
            Assert.Equal("Seg Qua Sex ", a.ToString());
            a.AsInt = "17";
            Assert.Equal("17", a.AsInt);

            // hoje % 7 + 1 is the next weekday, wrapping 7 to 1, so it never matches today.
            int hoje = (int)AgendaRalneTor.Hoje();
            Assert.True(new AgendaRalneTor(hoje).PodeHoje());
            Assert.False(new AgendaRalneTor(hoje % 7 + 1).PodeHoje());

            var b = new AgendaRalneTor();
            b.Copy(a);
            Assert.Equal("17", b.AsInt);

            // Marcar toggles the "Terça" box and returns true, so the OK click follows. Adding
            // Terça (3) to 17 gives "137", with the digits in ascending order.
            using (new Dialogo(f => Marcar(f, "Terça") && Dialogo.OK(f)))
                Assert.True(b.Edit());
            Assert.Equal("137", b.AsInt);
            // Cancel discards the Quinta toggle and Edit returns false.
            using (new Dialogo(f => Marcar(f, "Quinta") && Dialogo.Clicar(f, DialogResult.Cancel)))
                Assert.False(b.Edit());
            Assert.Equal("137", b.AsInt);
        }

        static bool Marcar(Form f, string dia)
        {
            // Single throws if the box is missing or duplicated, which fails the test at once.
            CheckBox c = Dialogo.Todos(f).OfType<CheckBox>().Single(x => x.Text == dia);
            c.Checked = !c.Checked;
            return true;
        }

        [Fact]
        public void G3_GatilhoBackup()
        {
            string a = Ambiente.Nova("origemA"), b = Ambiente.Nova("origemB");
            // The list setters normalize their input: commas and pipes become spaces.
            // OrigensExtras drops the relative and the empty entries and keeps the two existing
            // folders.
            var g = new GatilhoBackup
            {
                Manual = true, Tipo = TipoBackup.Completo, HoraInicio = new DateTime(2024, 1, 1, 8, 30, 0), PastaDestino = "/bkp",
                EnviarFTP = true, EnviarRalneTor = true, UltimaExecucao = new DateTime(2024, 1, 2), Base = 'C', Tentativas = 2,
                UltimaTentativa = new DateTime(2024, 1, 3), AgendaEnvioRalneTor = 3,
                ExtNegadas = "DBF,PRG|TXT", ExtPermitidas = "A B", MatarProcessos = "X|Y",
                OrigensExtras = a + Path.PathSeparator + "relativa" + Path.PathSeparator + Path.PathSeparator + b
            };
            Assert.Equal("DBF PRG TXT", g.ExtNegadas);
            Assert.Equal("X Y", g.MatarProcessos);
            Assert.Equal(a + Path.PathSeparator + b, g.OrigensExtras);
            g.ExtPermitidas = null;
            Assert.Equal("", g.ExtPermitidas);

            // Reflection compares every instance field, public and private, so any field Clone
            // leaves out fails the test.
            var c = (GatilhoBackup)g.Clone();
            foreach (FieldInfo f in typeof(GatilhoBackup).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                Assert.Equal(f.GetValue(g), f.GetValue(c));

            Assert.Equal("08:30 Base [C] -> [/bkp] [Completo]", g.ToString());
            // Moving HoraInicio by whole days leaves the hash unchanged, while a change in
            // Tentativas alters it.
            c.HoraInicio = c.HoraInicio.AddDays(5);
            Assert.Equal(g.GetHashCode(), c.GetHashCode());
            c.Tentativas++;
            Assert.NotEqual(g.GetHashCode(), c.GetHashCode());
        }

        [Fact]
        public void G4_SevenZip_compacta_e_extrai()
        {
            string pasta = Ambiente.Nova("7z");
            var arquivos = new List<string> { Path.Combine(pasta, "dados.dbf"), Path.Combine(pasta, "notas.txt") };
            File.WriteAllText(arquivos[0], "registro;1\nregistro;2");
            File.WriteAllText(arquivos[1], "notas do backup");
            string arquivo7z = Path.Combine(pasta, "backup.7z");

            // Compressing the two files must report Sucesso and leave no backup.txt beside the
            // archive.
            Assert.True(SevenZip.Compactar(arquivo7z, arquivos, false, out string msg, out Retorno7Zip r), msg);
            Assert.Equal(Retorno7Zip.Sucesso, r);
            Assert.True(File.Exists(arquivo7z));
            Assert.False(File.Exists(Path.Combine(pasta, "backup.txt")));

            string destino = Path.Combine(pasta, "extraido");
            Assert.True(SevenZip.Extrair(arquivo7z, destino, out msg, false, out r), msg);
            Assert.Equal("notas do backup", File.ReadAllText(Path.Combine(destino, "notas.txt")));

            string destino2 = Path.Combine(pasta, "extraido2");
            // Extracting from bytes with the flag set shows one modal window, answered with OK,
            // and returns the success message.
            using (var d = new Dialogo(f => Dialogo.OK(f)))
            {
                Assert.True(SevenZip.Extrair(File.ReadAllBytes(arquivo7z), destino2, out msg, true, out r));
                Assert.Equal(1, d.Respondidas);
            }
            Assert.Equal("Backup concluído com sucesso!", msg);
            Assert.Equal("registro;1\nregistro;2", File.ReadAllText(Path.Combine(destino2, "dados.dbf")));
        }

        [Fact]
        public void G4_SevenZip_erros_e_binarios()
        {
            // Plain text saved as .7z makes extraction report ErroFatal, whose Description is
            // "Erro fatal".
            string corrompido = Path.Combine(Ambiente.Nova("7zerro"), "ruim.7z");
            File.WriteAllText(corrompido, "isto não é um 7z");
            Assert.False(SevenZip.Extrair(corrompido, Path.Combine(Ambiente.Pasta, "nada"), out string msg, false, out Retorno7Zip r));
            Assert.Equal("Backup com erro na execução (erro fatal)", msg);
            Assert.Equal(Retorno7Zip.ErroFatal, r);
            Assert.Equal("Erro fatal", r.Description());

            // Deletes the 7-Zip files from the test output folder. VerificarBinarios(true) must
            // write them back, and 7z.exe must not be empty.
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string n in new[] { "7z.exe", "7zg.exe", "7z.dll" })
                File.Delete(Path.Combine(bin, n));
            Assert.True(SevenZip.VerificarBinarios(true));
            Assert.True(new FileInfo(Path.Combine(bin, "7z.exe")).Length > 0);
            Assert.True(File.Exists(Path.Combine(bin, "7zg.exe")));
            Assert.True(File.Exists(Path.Combine(bin, "7z.dll")));
        }

        [Fact]
        public void G5_Telemetria_registra_backup()
        {
            // A random series keeps the telemetry query from matching entries of other runs.
            string serie = "S" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // The first call, with both final flags set, shows a WWindow while it runs.
            Assert.True(Dialogo.Viu<global::Evvalix.WWindow>(() => Assert.True(Telemetria.RegistraBackup(serie, "Loja", true, "ok", "/bkp/" + serie + ".7z", true, true))));
            Assert.True(Telemetria.RegistraBackup(serie, "Loja", false, "falhou", "/bkp/" + serie + "_2.7z", false, false));

            var lista = new List<Mensagem>();
            // Messages are looked up by "MiviTor" and a key built from series, client, machine and
            // user; exactly the two just sent must come back.
            Assert.True(lista.Query(null, "MiviTor", serie + " [Loja] " + Environment.MachineName + @"\" + Environment.UserName).OK);
            Assert.Equal(2, lista.Count);
            Mensagem m = lista.Single(x => x.Texto.EndsWith(serie + ".7z"));
            Assert.Equal("ok /bkp/" + serie + ".7z", m.Texto);
            // The first call is stored with Tag 3 and the second with Tag 0. Each text is the
            // message, a space and the path.
            Assert.Equal(3, m.Tag);
            Assert.Equal(0, lista.Single(x => x != m).Tag);
            Assert.Equal("falhou /bkp/" + serie + "_2.7z", lista.Single(x => x != m).Texto);

            string anterior = MensagemHelper.HostTelemetria;
            // Points the telemetry host at a local address so the send fails; the failure shows
            // one modal window. The finally block restores the host for later tests.
            MensagemHelper.HostTelemetria = "http://127.0.0.1:9";
            try
            {
                using (var d = new Dialogo(f => Dialogo.OK(f)))
                {
                    Assert.False(Telemetria.RegistraBackup(serie, "Loja", true, "ok", "/bkp/x.7z", false, false));
                    Assert.Equal(1, d.Respondidas);
                }
            }
            finally
            {
                MensagemHelper.HostTelemetria = anterior;
            }
        }

        [Fact]
        public void G6_Servico_nao_instalado_e_atualizavel()
        {
            // The service executable is looked for in the application folder. Without it,
            // Atualizavel still returns Sim, with the message "Serviço não instalado".
            string instalado = Path.Combine(Application.StartupPath, "MiviTorSvc.exe");
            Assert.False(File.Exists(instalado));
            Assert.Equal(TipoAtualizavel.Sim, ControleServico.Atualizavel(out string msg));
            Assert.Equal("Serviço não instalado", msg);

            // GalteRo.dll (1.0.0.0) como serviço instalado, mais antigo que o embutido
            File.Copy(typeof(ControleServico).Assembly.Location, instalado);
            // The copied file is deleted in finally so that later runs again start without an
            // installed service.
            try
            {
                Assert.Equal(TipoAtualizavel.Sim, ControleServico.Atualizavel(out msg));
                Assert.Equal("Serviço atualizável em " + instalado + " [1.0.0.0 -> 2.0.0.0]", msg);
            }
            finally
            {
                File.Delete(instalado);
            }
        }
    }
}
