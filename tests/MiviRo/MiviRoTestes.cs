/*
 * Tests the MiviRo lookups of CEP postal codes (TimeCEP) and IBPT tax rates (TimeIBPT), each
 * backed by a SQLite cache file, along with InitDB retry and the NTP client. Cache edits those
 * files directly to remove, alter or age rows. This lets a test force a web lookup, prove that an
 * offline SemWEB lookup reads the cache, or show that an expired row is refused offline and
 * fetched again online.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using MiviRo;
using Xunit;

namespace Testes.MiviRo
{
    public class MiviRoTestes
    {
        /// <summary>Executa SQL direto no arquivo de cache (CEP ou IBPT), como outro programa faria.</summary>
        static void Cache(string tipo, string sql)
        {
            // The path comes from the type name, so "CEP" opens PriteTo/CEP/cep.db under the
            // common application data folder.
            string arquivo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PriteTo", tipo, tipo.ToLowerInvariant() + ".db");
            using (var c = new SQLiteConnection("Data Source=" + arquivo))
            {
                c.Open();
                using (var cmd = new SQLiteCommand(sql, c))
                    cmd.ExecuteNonQuery();
            }
        }

        [Fact]
        public void R1_CEP_do_servico_e_depois_do_cache()
        {
            Assert.True(TimeIBPT.Consulta("22030000", "RJ", out AlqIBPT _)); // as duas classes no mesmo processo
            Assert.True(TimeCEP.Consulta("80010000", out InfoCEP x));
            // The cache keys CEP as an integer, so "01310100" is stored as 1310100. Deleting that
            // row forces the next lookup to the web, and the offline lookup must fail.
            Cache("CEP", "DELETE FROM cep WHERE cep=1310100");
            Assert.False(TimeCEP.Consulta("01310100", out InfoCEP info, SemWEB: true));

            Assert.True(TimeCEP.Consulta("01310100", out info));
            Assert.Equal(1310100, info.CEP);
            Assert.Equal("Avenida Paulista", info.Logradouro);
            Assert.Equal("Bela Vista", info.Bairro);
            Assert.Equal("São Paulo", info.Cidade);
            Assert.Equal("SP", info.Estado);
            Assert.Equal("3550308", info.IBGE);

            // Once a row has been fetched online, it must be served offline, including the
            // Complemento field.
            Assert.True(TimeCEP.Consulta("01310100", out InfoCEP doCache, SemWEB: true));
            Assert.Equal(info.Logradouro, doCache.Logradouro);
            Assert.Equal("de 612 a 1510 - lado par", doCache.Complemento);

            Cache("CEP", "DELETE FROM cep WHERE cep=30130010");
            Assert.True(TimeCEP.Consulta("30130-010", out info));
            // Editing the cached row and then getting "do cache" back from an online lookup shows
            // that a present row is used before the web. The hyphenated "30130-010" is matched as
            // 30130010.
            Cache("CEP", "UPDATE cep SET bairro='do cache' WHERE cep=30130010");
            Assert.True(TimeCEP.Consulta("30130-010", out info));
            Assert.Equal("do cache", info.Bairro);
            Assert.True(TimeCEP.Consulta("30130-010", out info, SemWEB: true));

            Assert.False(TimeCEP.Consulta("99999999", out info));
        }

        [Fact]
        public void R2_IBPT_do_servico_cache_e_revalidacao()
        {
            Assert.True(TimeCEP.Consulta("20040002", out InfoCEP _));
            Cache("IBPT", "DELETE FROM ibpt WHERE ncm=22030000 AND uf='SP'");
            // The lowercase UF "sp" is accepted, and "SP" later finds the same cached row.
            Assert.False(TimeIBPT.Consulta("22030000", "sp", out AlqIBPT a, SemWEB: true));

            Assert.True(TimeIBPT.Consulta("22030000", "sp", out a));
            Assert.Equal("Cervejas de malte", a.Descricao);
            Assert.Equal(32.45, a.AlqNac);
            Assert.Equal(25.00, a.AlqEst);
            Assert.Equal(34.45, a.AlqImp);
            Assert.Equal(new DateTime(2099, 12, 31), a.ValNCM);
            Assert.Equal("A1B2C3", TimeIBPT.Chave);
            Assert.Equal("25.1.F", TimeIBPT.Versao);

            Assert.True(TimeIBPT.Consulta("22030000", "SP", out AlqIBPT doCache, SemWEB: true));
            Assert.Equal(a.Descricao, doCache.Descricao);
            Assert.Equal(a.AlqEst, doCache.AlqEst);

            // Backdating valncm to 2020 makes the cached row expired. The offline lookup must then
            // fail, and an online lookup must replace the row with fresh data.
            Cache("IBPT", "UPDATE ibpt SET descricao='velha', valncm='2020-01-01' WHERE ncm=22030000 AND uf='SP'");
            Assert.False(TimeIBPT.Consulta("22030000", "SP", out doCache, SemWEB: true));
            Assert.True(TimeIBPT.Consulta("22030000", "SP", out AlqIBPT revalidada));
            Assert.Equal("Cervejas de malte", revalidada.Descricao);

            Assert.False(TimeIBPT.ConsultaWeb("73181500", "RJ", out a)); // linha do serviço marcada inválida
            Assert.False(TimeIBPT.Consulta("11111111", "SP", out a));
            Assert.False(TimeIBPT.Equivalente("11111111", "SP", out a));
        }

        [Fact]
        public void R2_Equivalente_escolhe_no_dialogo()
        {
            AlqIBPT escolhida;
            using (var d = new Dialogo(f => f is IBPTEscolher e && Escolher(e, 1)))
            {
                Assert.True(TimeIBPT.Equivalente("84713000", "SP", out escolhida));
                Assert.Equal(1, d.Respondidas);
            }
            // Index 1 of the three listed rates must be NCM 84713019, while the first entry is
            // 8471.30.12.
            Assert.Equal("84713019", escolhida.NCM);
            Assert.Equal(13.45, escolhida.AlqNac);
            Assert.StartsWith("8471.30.19 SP", escolhida.ToString());

            using (var d = new Dialogo(f => f is IBPTEscolher && Dialogo.Clicar(f, DialogResult.Cancel)))
                Assert.False(TimeIBPT.Equivalente("84713000", "SP", out escolhida));
        }

        /// <summary>
        /// Checks that the dialog lists three formatted rates, selects one and confirms with OK. It
        /// returns Dialogo.OK's result as the predicate's answer.
        /// </summary>
        static bool Escolher(IBPTEscolher f, int indice)
        {
            var lista = Dialogo.Todos(f).OfType<ListBox>().Single();
            Assert.Equal(3, lista.Items.Count);
            Assert.StartsWith("8471.30.12 SP", lista.Items[0].ToString());
            lista.SelectedIndex = indice;
            return Dialogo.OK(f);
        }

        /// <summary>Abre pelo InitDB da classe base um cache cujo arquivo não é um banco SQLite.</summary>
        class CacheRuim : Time_DBClass
        {
            public static bool Abrir() => InitDB("RUIM", "SELECT 1");
        }

        [Fact]
        public void R4_InitDB_falho_verifica_de_novo()
        {
            string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PriteTo", "RUIM");
            Directory.CreateDirectory(pasta);
            // 2048 'x' bytes make a file that is not a SQLite database, so opening it must fail.
            File.WriteAllText(Path.Combine(pasta, "ruim.db"), new string('x', 2048));
            Assert.False(CacheRuim.Abrir());
            // A second failure, then a success once the file is deleted, shows that InitDB tries
            // again instead of keeping its first result.
            Assert.False(CacheRuim.Abrir());
            File.Delete(Path.Combine(pasta, "ruim.db"));
            Assert.True(CacheRuim.Abrir());
        }

        [Fact]
        public void R3_NTP()
        {
            DateTime t = NTPClient.GetNetworkTime("127.0.0.1");
            // The host-name form and the endpoint form must both come within five seconds of the
            // local clock.
            Assert.InRange((t - DateTime.Now).TotalSeconds, -5, 5);
            t = NTPClient.GetNetworkTime(new IPEndPoint(IPAddress.Loopback, 123));
            Assert.InRange((t - DateTime.Now).TotalSeconds, -5, 5);

            // A port with no server must yield DateTime.MinValue for both IPv4 and IPv6, not an
            // exception.
            Assert.Equal(DateTime.MinValue, NTPClient.GetNetworkTime(new IPEndPoint(IPAddress.Loopback, 124)));
            Assert.Equal(DateTime.MinValue, NTPClient.GetNetworkTime(new IPEndPoint(IPAddress.IPv6Loopback, 124)));
            // Setting the system clock is expected to fail in this environment.
            Assert.False(NTPClient.DefineDataHoraSistema(DateTime.Now));
        }
    }
}
