/*
 * Carries telemetry messages between this program and an HTTP host whose base address is
 * HostTelemetria. Sending posts a message's JSON to /registrar and reads a small
 * {"ok":..,"msg":..} reply into a RetornoTelemetria. Queries issue GETs to /query/sistema,
 * /query/topico and /view and turn the JSON bodies into lists. Shared static state ties the calls
 * together: Proxy is applied by GetFromHost and TelemetriaRequest and can be cleared by CheckProxy
 * before a post, UltimoStatusCode and UltimaExcecao record the outcome of the last GetFromHost
 * call, and Ativo gates only Send.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace TimeTelemetria
{
    #region STRUCT - RetornoTelemetria
    /// <summary>
    /// Outcome of a telemetry call. After a successful send, Msg holds the Guid text assigned by
    /// the host; otherwise it carries an error text, a status code or a count.
    /// </summary>
    public struct RetornoTelemetria
    {
        public bool OK;
        public string Msg;
        public override string ToString()
        {
            return "OK:" + OK.ToString() + " " + Msg;
        }
    }
    #endregion STRUCT - RetornoTelemetria

    public static class MensagemHelper
    {
        #region PROPRIEDADES ESTÁTICAS

        /// <summary>
        /// Última excessão registrada pela classe MensagemHelper
        /// </summary>
        public static Exception UltimaExcecao { get; private set; } = null;
        #endregion PROPRIEDADES ESTÁTICAS

        #region MÉTODOS PUBLICOS
        /// <summary>
        /// Envia mensagem ao Host de Telemetria
        /// </summary>
        public static RetornoTelemetria Send(this Mensagem mensagem)
        {
            // When telemetry is inactive, no request is made and IdServidor is left unchanged.
            if (!Ativo)
                return new RetornoTelemetria { Msg = "Telemetria inativa", OK = false };

            // AsJSON is evaluated at call time, so the posted body reflects the message's current
            // properties.
            var resultado = TelemetriaRequest(mensagem.AsJSON, HostTelemetria + "/registrar");
            // An OK reply is taken to carry a Guid in Msg. new Guid throws a FormatException if it
            // does not, and that exception reaches the caller because it is outside
            // TelemetriaRequest's catch.
            if (resultado.OK)
                mensagem.IdServidor = new Guid(resultado.Msg);
            return resultado;
        }
        #endregion MÉTODOS PUBLICOS


        #region GETS

        /// <summary>
        /// Performs a GET and returns true only for status 200, with the body in response; every
        /// other outcome returns false with an empty response. It applies Proxy as it stands,
        /// without the reachability check that TelemetriaRequest does.
        /// </summary>
        public static bool GetFromHost(string url, out string response, string contentType = "application/json")
        {
            HttpWebRequest request;
            request = WebRequest.Create(url) as HttpWebRequest;
            request.ContentType = contentType;
            request.Method = "GET";

            if (Proxy!=null)
                request.Proxy = Proxy;
            try
            {
                // Reset first so that an exception from an earlier call does not outlive this one.
                UltimaExcecao = null;
                HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse();
                MensagemHelper.UltimoStatusCode = httpResponse.StatusCode;
                // Error statuses such as 404 or 500 usually surface as a WebException in the catch
                // below, so this non-200 path sees other codes such as 204.
                if (httpResponse.StatusCode == HttpStatusCode.OK)

                {
                    using (StreamReader streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        response = streamReader.ReadToEnd();
                        return true;
                    }
                }
                httpResponse.Close();
                response = "";
                return false;
            }
            catch (Exception ex)
            {
                UltimaExcecao = ex;
                // The status comes from the WebException's response when there is one. Failures
                // without a response, such as DNS or connection errors, record 0.
                MensagemHelper.UltimoStatusCode = ((ex as WebException)?.Response as HttpWebResponse)?.StatusCode ?? 0;
                response = "";
                return false;
            }

        }

        /// <summary>
        /// Returns true only when at least one system was read; a failed GET and an empty array
        /// both give false with an empty list.
        /// </summary>
        public static bool GetSistemas(out List<QuerySistema> lista)
        {
            lista = new List<QuerySistema>();
            string retorno;
            if (GetFromHost(HostTelemetria + "/query/sistema", out retorno))
            {
                // Deserialization runs outside any try, so a malformed body throws to the caller.
                // Counts arrive as text in C and are parsed one by one.
                List<_Sistema> listaRetorno = (List<_Sistema>)JsonConvert.DeserializeObject(retorno, typeof(List<_Sistema>));
                for (int i = 0; i < listaRetorno.Count; i++)
                {
                    int quantidade = 0;
                    // A count that is not an integer, such as "12a", leaves quantidade at 0 rather
                    // than skipping the entry.
                    int.TryParse(listaRetorno[i].C, out quantidade);
                    lista.Add(new QuerySistema()
                    {
                        Sistema = listaRetorno[i].SISTEMA,
                        Quantidade = quantidade
                    });
                }
            }
            return lista.Count > 0;
        }

        /// <summary>
        /// Same flow as GetSistemas against the topic endpoint, mapping TOPICO and C into
        /// QueryTopico.
        /// </summary>
        public static bool GetTopicos(out List<QueryTopico> lista)
        {
            lista = new List<QueryTopico>();
            string retorno;
            if (GetFromHost(HostTelemetria + "/query/topico", out retorno))
            {
                List<_Topico> listaRetorno = (List<_Topico>)JsonConvert.DeserializeObject(retorno, typeof(List<_Topico>));
                for (int i = 0; i < listaRetorno.Count; i++)
                {
                    int quantidade = 0;
                    int.TryParse(listaRetorno[i].C, out quantidade);
                    lista.Add(new QueryTopico()
                    {
                        Topico = listaRetorno[i].TOPICO,
                        Quantidade = quantidade
                    });
                }
            }
            return lista.Count > 0;
        }


        /// <summary>
        /// Refills the given list from the host's /view endpoint, optionally filtered by system,
        /// topic, identity and today. The list is cleared before the request, so it comes back
        /// empty on any failure.
        /// </summary>
        public static RetornoTelemetria Query(this List<Mensagem> mensagens, string sistema = null, string topico = null, string identidade = null, bool today = false)
        {
            if (mensagens == null)
                throw new TimeTelemetriaException("Parâmetro null em RetornoTelemetria.Query");

            mensagens.Clear();

            // Each filter is URL-encoded and added only when non-empty. For example, sistema "Meu
            // App" with today true gives ?cs&sistema=Meu+App&today, and no filters give no query
            // string at all.
            string parametros = ((!String.IsNullOrEmpty(sistema)) ? "&sistema=" + WebUtility.UrlEncode(sistema) : "") +
                                ((!String.IsNullOrEmpty(topico)) ? "&topico=" + WebUtility.UrlEncode(topico) : "") +
                                ((!String.IsNullOrEmpty(identidade)) ? "&identidade=" + WebUtility.UrlEncode(identidade) : "") +
                                ((today) ? "&today" : "");
            if (!String.IsNullOrEmpty(parametros))
                parametros = "?cs" + parametros;

            string retorno;

            // On failure, Msg is the last status code as text, such as NotFound, or 0 when no
            // response arrived.
            if (!GetFromHost(HostTelemetria + "/view" + parametros, out retorno))
                return new RetornoTelemetria { OK = false, Msg = UltimoStatusCode.ToString() };

            else
            {
                // The shape of the reply decides the result: a single object becomes one message,
                // an array becomes one message per element, and anything else is reported as JSON
                // esperado without parsing.
                if ((retorno.StartsWith("{")) && (retorno.EndsWith("}")))
                {
                    // The JSON constructor also calls Send, so each message read here is posted to
                    // /registrar when Ativo is true, and an OK reply replaces its IdServidor.
                    Mensagem novaMensagem = new Mensagem(retorno);
                    mensagens.Add(novaMensagem);
                    return new RetornoTelemetria { OK = true, Msg = "1 mensagem adicionada" };
                }
                else if ((retorno.StartsWith("[")) && (retorno.EndsWith("]")))
                {
                    foreach (JToken item in JArray.Parse(retorno))
                    {
                        Mensagem novaMensagem = new Mensagem(item.ToString());
                        mensagens.Add(novaMensagem);
                    }
                    // Because the list was cleared first, its count equals the number of array
                    // elements added.
                    return new RetornoTelemetria { OK = true, Msg = mensagens.Count.ToString() + " mensagens adicionadas" };
                }
                else
                    return new RetornoTelemetria { OK = false, Msg = "JSON esperado" };
            }
        }

        #endregion GETS


        /// <summary>
        /// Fetches a Guid text from /teste/guid without the shared Proxy and outside any try, so
        /// network and HTTP errors propagate to the caller as WebException.
        /// </summary>
        public static string GUID()
        {
            HttpWebRequest request;
            request = WebRequest.Create(HostTelemetria + "/teste/guid") as HttpWebRequest;
            request.ContentType = "application/json";
            request.Method = "GET";

            using (var streamReader = new StreamReader(request.GetResponse().GetResponseStream()))
            {
                return streamReader.ReadToEnd();
            }
        }

        #region MÉTODOS PRIVADOS

        /// <summary>
        /// Posts json to url and maps the reply into a RetornoTelemetria. Connection, HTTP and I/O
        /// errors are caught and returned as OK false with the exception message.
        /// </summary>
        public static RetornoTelemetria TelemetriaRequest(string json, string url)
        {
            // Passing the static Proxy by ref lets CheckProxy clear it when only a direct
            // connection works, and that change persists for later calls.
            if (!CheckProxy(ref Proxy))
                return new RetornoTelemetria { Msg = "Erro de conectividade", OK = false };

            HttpWebRequest request;
            request = WebRequest.Create(url) as HttpWebRequest;
            request.ContentType = "application/json";
            request.Method = "POST";

            if (Proxy != null)
                request.Proxy = Proxy;

            try
            {

                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(json);
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                using (var streamReader = new StreamReader(request.GetResponse().GetResponseStream()))
                {
                    string retorno = streamReader.ReadToEnd();
                    // An empty body is reported as a failure with an empty Msg.
                    if (String.IsNullOrEmpty(retorno))
                        return new RetornoTelemetria { OK = false, Msg = "" };

                    // The check is literal and case-sensitive: the body must begin exactly with
                    // {"ok": and no leading whitespace.
                    if (!retorno.StartsWith("{\"ok\":"))
                        return new RetornoTelemetria { OK = false, Msg = "Resposta inválida do host" };

                    using (JsonReader reader = new JsonTextReader(new StringReader(retorno)))
                    {
                        string currentProp = null;
                        string currentVal = null;

                        bool ok = false;
                        string msg = "";
                        while (reader.Read())
                        {
                            if (reader.Value != null)
                            {
                                switch (reader.TokenType)
                                {
                                    case JsonToken.PropertyName:
                                        currentProp = reader.Value.ToString();
                                        break;
                                    case JsonToken.String:
                                    // Only string and boolean values are captured, and names are
                                    // matched case-insensitively. Boolean tokens arrive as "True"
                                    // or "False", which bool.TryParse accepts.
                                    case JsonToken.Boolean:
                                        currentVal = reader.Value.ToString();
                                        break;
                                }
                                if ((currentProp != null) && (currentVal != null))
                                {
                                    switch (currentProp.ToUpperInvariant())
                                    {
                                        case "OK":
                                            // A value that is not a boolean leaves ok false.
                                            bool.TryParse(currentVal, out ok);
                                            break;
                                        case "MSG":
                                            msg = currentVal;
                                            break;
                                    }
                                }
                            }
                        }
                        // With no ok property the result is OK false; with no msg property, Msg is
                        // empty.
                        return new RetornoTelemetria { OK = ok, Msg = msg };
                    }
                }
            }
            catch (Exception ex)
            {
                return new RetornoTelemetria { OK = false, Msg = "Exceção: " + ex.Message };
            }
        }


        /// <summary>
        /// Verifica se o proxy fornecido está OK
        /// </summary>
        /// <param name="proxy"></param>
        /// <returns>Retorna falso somento se o proxy estava preenchido e não estava funcionando e não conseguiu obter conexão sem ele</returns>
        public static bool CheckProxy(ref WebProxy proxy)
        {
            // A null proxy means a direct connection, which needs no test.
            if (proxy == null) 
                return true;

            // Captured before the test so the fallback below knows whether the proxy had an
            // address at all.
            string enderecoProxy = proxy.Address == null ? "" : proxy.Address.ToString();
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Proxy = proxy;
                    // Reachability is judged by one GET to a fixed external page through the
                    // proxy; any exception, including a timeout, counts as failure.
                    client.DownloadString("http://google.com/ncr");
                }
                return true;
            }
            catch
            {
                if (!string.IsNullOrEmpty(enderecoProxy))
                {
                    try
                    {
                        using (WebClient client = new WebClient())
                        {
                            // A second attempt without assigning a proxy to the client. Only if
                            // this succeeds is the caller's proxy set to null, so that later
                            // requests go direct.
                            client.DownloadString("http://google.com/ncr");
                        }
                        proxy = null;
                        return true;
                    }
                    catch
                    {
                    }
                }
                // Reached when the proxy fails and it either had no address or the direct attempt
                // also failed.
                return false;
            }
        }

        #endregion MÉTODOS PRIVADOS


        /// <summary>
        /// (Get/Set) Endereço do Host da Telemetria
        /// </summary>
        public static string HostTelemetria = "http://telemetria.example";

        /// <summary>
        /// (Get/Set) Proxy da conexão
        /// </summary>
        public static WebProxy Proxy = null;

        /// <summary>
        /// Último Status Code de comunicação com servidor
        /// </summary>
        public static HttpStatusCode UltimoStatusCode { get; private set; } = HttpStatusCode.OK;

        /// <summary>
        /// (Get/Set) Informa se a telemetria está ativa
        /// </summary>
        public static bool Ativo = true;

    }

}
