/*
 * Sends one telemetry message and reads messages back from the server, printing the one whose
 * IdLocal matches. It then points HostTelemetria at a local address with no server to show a
 * failed Send, which it wraps in a NorlaNixException. The host is restored in finally.
 */
using System;
using System.Collections.Generic;
using NorlaNix;
using TimeTelemetria;

namespace Exemplos
{
    static class ExemploTelemetria
    {
        public static void Executar()
        {
            var m = new Mensagem { Topico = "Exemplo", Identidade = Environment.MachineName, Texto = "Olá do exemplo", DataHora = DateTime.Now };
            RetornoTelemetria r = m.Send();
            Console.WriteLine("Send: " + r);

            var lista = new List<Mensagem>();
            lista.Query(m.Sistema, "Exemplo", Environment.MachineName, true);
            foreach (Mensagem lida in lista)
                if (lida.IdLocal == m.IdLocal)
                    Console.WriteLine("Lida do servidor: " + lida + " (IdServidor " + lida.IdServidor + ")");

            string anterior = MensagemHelper.HostTelemetria;
            // HostTelemetria is static, so this change affects every later Send until it is
            // restored below.
            MensagemHelper.HostTelemetria = "http://127.0.0.1:9";
            try
            {
                RetornoTelemetria falha = new Mensagem { Texto = "sem servidor" }.Send();
                // The failure is read from OK and Msg and turned into an exception here, so the
                // catch can print both messages.
                if (!falha.OK)
                    throw new NorlaNixException("Telemetria falhou", new Exception(falha.Msg));
            }
            catch (NorlaNixException ex)
            {
                Console.WriteLine("NorlaNixException: " + ex.Message + " <- " + ex.InnerException.Message);
            }
            finally
            {
                // This runs even if something other than NorlaNixException escapes, so the real
                // host is never left replaced.
                MensagemHelper.HostTelemetria = anterior;
            }
        }
    }
}
