/*
 * Reports one backup's outcome to the telemetry service. It routes through the saved proxy when
 * that proxy is active and shows a progress window in GUI mode.
 */
using System;
using TimeTelemetria;
using Evvalix;
using System.Net;

namespace GalteRo
{
    public class Telemetria
    {
        public static bool RegistraBackup(string serieAutocom, string cliente, bool sucesso, string mensagem, string destino, bool ralneTor, bool GUI)
        {
            //Configura dados do proxy para telemetria
            ProxyData proxy = new ProxyData();
            WebProxy webProxy = null;
            proxy.Load();
            if (proxy.Ativo == true)
            {
                webProxy = new WebProxy(proxy.Host, proxy.Port);
                webProxy.Credentials = new NetworkCredential(proxy.Username, proxy.Password);
            }

            // Assigned on every call, so an inactive proxy sets this to null rather than keeping
            // one from an earlier call.
            MensagemHelper.Proxy = webProxy;

            WWindow window = null;
            if (GUI)
            {
                window = new WWindow("Registro do backup", WWindow.Tipo.Progresso);
                window.Texto = "Registrando backup...";
            }

            //Envia mensagem para TimeTelemetria
            Mensagem msg = new Mensagem();
            msg.DataHora = DateTime.Now;
            msg.Identidade = serieAutocom + " [" + cliente + "] " + Environment.MachineName + @"\" + Environment.UserName;
            msg.Topico = "MiviTor";
            msg.Texto = mensagem + " " + destino;
            // Tag packs two flags as bits, 1 for success and 2 for ralneTor; a failed ralneTor
            // backup gives 2 and a successful one gives 3.
            msg.Tag = (sucesso == true ? 1 : 0) + (ralneTor == true ? 2 : 0);
            msg.Prioridade = Prioridade.Normal;
            RetornoTelemetria retorno = msg.Send();
            if (retorno.OK == false)
            {
                // The error is shown even when GUI is false.
                Funcoes.Erro("Erro no registro do backup: " + retorno.Msg, null, null);
            }

            WWindow.Close(ref window);

            return retorno.OK;


        }
    }
}
