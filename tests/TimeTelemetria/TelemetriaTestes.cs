/*
 * Tests TimeTelemetria messaging against a telemetry server. Send stores a message and returns its
 * server id, and AsJSON round-trips a message. The Query extension refills a list by system, topic
 * and identity, and MensagemHelper reports counts per system and per topic. Unico gives each test
 * its own system and topic names, so counts and query results are not disturbed by other runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TimeTelemetria;
using Xunit;

namespace Testes.TimeTelemetria
{
    public class TelemetriaTestes
    {
        static string Unico(string prefixo) => prefixo + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);

        static Mensagem Enviar(string sistema, string topico, string identidade, string texto, int tag = 0)
        {
            // A failed send stops the test and uses the returned Msg as the failure text.
            var m = new Mensagem { Sistema = sistema, Topico = topico, Identidade = identidade, Texto = texto, Tag = tag, DataHora = DateTime.Now, Prioridade = Prioridade.Urgente };
            RetornoTelemetria r = m.Send();
            Assert.True(r.OK, r.Msg);
            return m;
        }

        [Fact]
        public void T1_Send_registra_e_recebe_IdServidor()
        {
            Mensagem m = Enviar(Unico("SIS"), "Teste", "loja 1", "Olá telemetria", 3);
            Assert.NotEqual(Guid.Empty, m.IdServidor);

            var copia = new Mensagem();
            string anterior = MensagemHelper.HostTelemetria;
            // Ativo and HostTelemetria are static, so the finally block restores them for every
            // other test.
            MensagemHelper.Ativo = false;
            try
            {
                RetornoTelemetria inativa = copia.Send();
                Assert.False(inativa.OK);
                Assert.Equal("Telemetria inativa", inativa.Msg);
                MensagemHelper.Ativo = true;
                // With the host pointed at port 9, Send is expected to fail, report the exception
                // in Msg and leave IdServidor empty.
                MensagemHelper.HostTelemetria = "http://127.0.0.1:9";
                RetornoTelemetria semHost = copia.Send();
                Assert.False(semHost.OK);
                Assert.StartsWith("Exceção: ", semHost.Msg);
                Assert.Equal(Guid.Empty, copia.IdServidor);
            }
            finally
            {
                MensagemHelper.Ativo = true;
                MensagemHelper.HostTelemetria = anterior;
            }
        }

        [Fact]
        public void T1_AsJSON_ida_e_volta()
        {
            var m = new Mensagem { Sistema = "S", Versao = "1.2", Topico = "T", Identidade = "I", Tag = 5, Texto = "texto", Resposta = "r", Prioridade = Prioridade.Imediata, DataHora = new DateTime(2025, 3, 4, 5, 6, 7), IdServidor = Guid.NewGuid() };
            // Setting AsJSON fills every field from the JSON text, including IdLocal.
            var lida = new Mensagem { AsJSON = m.AsJSON };
            Assert.Equal(m.IdLocal, lida.IdLocal);
            Assert.Equal(m.IdServidor, lida.IdServidor);
            Assert.Equal(m.DataHora, lida.DataHora);
            Assert.Equal(new[] { "S", "1.2", "T", "I", "texto", "r" }, new[] { lida.Sistema, lida.Versao, lida.Topico, lida.Identidade, lida.Texto, lida.Resposta });
            Assert.Equal(5, lida.Tag);
            Assert.Equal(Prioridade.Imediata, lida.Prioridade);

            // Empty JSON must throw, and the exception type is matched by name only.
            Exception ex = Assert.ThrowsAny<Exception>(() => new Mensagem { AsJSON = "" });
            Assert.Equal("TimeTelemetriaException", ex.GetType().Name);
        }

        [Fact]
        public void T2_Query_traz_uma_varias_ou_nenhuma()
        {
            string sistema = Unico("SIS");
            Mensagem a = Enviar(sistema, "Backup", "loja 1", "primeira", 1);
            Enviar(sistema, "Backup", "loja 2", "segunda {com chaves}");
            Enviar(sistema, "Erro", "loja 1", "terceira");

            var lista = new List<Mensagem>();
            // Query fills the list with messages that match system, topic and identity, and only
            // the first message sent fits all three.
            RetornoTelemetria r = lista.Query(sistema, "Backup", "loja 1", true);
            Assert.True(r.OK, r.Msg);
            Mensagem lida = Assert.Single(lista);
            Assert.Equal(a.IdLocal, lida.IdLocal);
            Assert.Equal("primeira", lida.Texto);
            Assert.Equal(1, lida.Tag);
            Assert.Equal(Prioridade.Urgente, lida.Prioridade);

            Assert.True(lista.Query(sistema, "Backup").OK);
            // Getting exactly two texts when the list already held one shows that Query replaces
            // the list's contents instead of appending. The braces check that text containing { }
            // survives the round trip.
            Assert.Equal(new[] { "primeira", "segunda {com chaves}" }, lista.Select(x => x.Texto).OrderBy(x => x));
            Assert.True(lista.Query(sistema).OK);
            Assert.Equal(3, lista.Count);
            Assert.All(lista, x => Assert.Equal(sistema, x.Sistema));

            // A system that was never sent to yields OK and an empty list.
            Assert.True(lista.Query(Unico("NADA")).OK);
            Assert.Empty(lista);
        }

        [Fact]
        public void T3_Sistemas_topicos_e_GUID()
        {
            string sistema = Unico("SIS"), topico = Unico("TOP");
            Enviar(sistema, topico, "x", "1");
            Enviar(sistema, topico, "x", "2");

            Assert.True(MensagemHelper.GetSistemas(out List<QuerySistema> sistemas));
            // Both counts are 2 because the unique system and topic received exactly the two
            // messages sent above.
            Assert.Equal(2, sistemas.Single(s => s.Sistema == sistema).Quantidade);
            Assert.True(MensagemHelper.GetTopicos(out List<QueryTopico> topicos));
            Assert.Equal(2, topicos.Single(t => t.Topico == topico).Quantidade);

            // GUID must return text that parses as a Guid.
            Assert.True(Guid.TryParse(MensagemHelper.GUID(), out _));
        }
    }
}
