/*
 * Represents one telemetry message, fills in the running program's name and version once per
 * process, and converts each message to and from an indented JSON object whose keys match its
 * properties. A new message gets those static values and a fresh local Guid. Sending is delegated
 * to MensagemHelper.Send, which posts AsJSON to the host and stores the Guid the host returns in
 * IdServidor. The JSON constructor differs: it loads the fields from the text and then attempts to
 * send right away.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace TimeTelemetria
{
    #region PROPRIEDADES ADICIONAIS - ENUM

    /// <summary>
    /// <para>Prioridades das mensagens de telemetria</para>
    /// </summary>
    public enum Prioridade : int { Normal = 0, Urgente = 8, Imediata = 9 }

    public enum TransacaoMensagem : int { OK = 0 }
    #endregion PROPRIEDADES ADICIONAIS - ENUM

    #region PROPRIEDADES ADICIONAIS - STRUCT

    /// <summary>
    /// Count of messages per topic, as returned by MensagemHelper.GetTopicos; Quantidade is 0 when
    /// the host's count text is not an integer.
    /// </summary>
    public struct QueryTopico
    {
        public string Topico;
        public int Quantidade;
    }
    /// <summary>
    /// Same shape as QueryTopico, keyed by system name, and filled by MensagemHelper.GetSistemas.
    /// </summary>
    public struct QuerySistema
    {
        public string Sistema;
        public int Quantidade;
    }
    #endregion PROPRIEDADES ADICIONAIS - STRUCT


    #region CLASSE MENSAGEM
    /// <summary>
    /// CLASSE MENSAGEM DE TELEMETRIA
    /// </summary>
    public class Mensagem
    {
        #region PARÂMETROS ESTÁTICOS

        /// <summary>
        /// Set only by the static constructor, before any Mensagem exists, and copied into each
        /// message built with the parameterless constructor.
        /// </summary>
        public static readonly string NomeSistema;
        public static readonly string VersaoSistema;
        #endregion PARÂMETROS ESTÁTICOS

        /// <summary>
        /// Obtem Nome e Versão do Sistema Atual
        /// </summary>
        static Mensagem()
        {
            // Runs once per process. It reads version data from the path of the executable's main
            // module, and falls back to a fixed placeholder name and an empty version when that
            // path is not an existing file.
            string arquivo = Process.GetCurrentProcess().MainModule.FileName;
            if (File.Exists(arquivo))
            {
                FileVersionInfo versao = FileVersionInfo.GetVersionInfo(arquivo);
                // Without a file version, the executable's creation time is used instead,
                // formatted as yyyyMMdd_HHmmss so that later builds sort after earlier ones.
                VersaoSistema = string.IsNullOrEmpty(versao.FileVersion) ? new FileInfo(arquivo).CreationTime.ToString("yyyyMMdd_HHmmss") : versao.FileVersion;
                // The name falls back in order: ProductName, then InternalName, then the file name
                // without its extension (for example, a path ending in App.exe gives App).
                NomeSistema = string.IsNullOrEmpty(versao.ProductName) ? string.IsNullOrEmpty(versao.InternalName) ? Path.GetFileNameWithoutExtension(arquivo) : versao.InternalName : versao.ProductName;
            }
            else
            {
                NomeSistema = "SISTEMA NÃO IDENTIFICADO";
                VersaoSistema = "";
            }
        }


        #region CONSTRUTORES

        /// <summary>
        /// Instancia uma nova mensagem de telemetria
        /// </summary>
        public Mensagem()
        {
            // Each instance gets a new random IdLocal. DataHora, Topico and the other fields stay
            // at their defaults until the caller sets them, and Prioridade starts as Normal (0).
            this.Sistema = NomeSistema;
            this.Versao = VersaoSistema;
            this.IdLocal = Guid.NewGuid();
        }

        /// <summary>
        /// Instancia uma nova mensagem com base em um conteúdo previamente serializado no formato JSON e a envia ao host de telemetria
        /// </summary>
        /// <param name="valorJSON"></param>
        public Mensagem(string valorJSON)
        {
            // Only properties present in the JSON are set; Sistema, Versao and IdLocal get no
            // defaults here. Send runs inside the constructor, and an OK reply from the host
            // replaces IdServidor.
            this.AsJSON = valorJSON;
            this.Send();
        }

        #endregion

        #region MÉTODOS

        /// <summary>
        /// Envia a informação ao seridor de telemetria
        /// </summary>
        public RetornoTelemetria Send() { return MensagemHelper.Send(this); }

        #endregion

        #region PROPRIEDADES

        /// <summary>
        /// (Get/Set) Valor da mensagem em formato JSON
        /// </summary>
        public string AsJSON
        {
            // Builds the JSON by hand with a fixed key order. Every property is written, including
            // IdServidor before the host has assigned one; null strings are written by
            // JsonTextWriter as JSON null.
            get
            {
                StringBuilder builder = new StringBuilder();
                using (JsonWriter writer = new JsonTextWriter(new StringWriter(builder)))
                {
                    writer.Formatting = Formatting.Indented;
                    writer.WriteStartObject();
                    writer.WritePropertyName("IdLocal"); writer.WriteValue(this.IdLocal.ToString());
                    writer.WritePropertyName("IdServidor"); writer.WriteValue(this.IdServidor.ToString());
                    // Written as a JSON date string, which the setter reads back through its Date
                    // or String token branch and DateTime.TryParse.
                    writer.WritePropertyName("DataHora"); writer.WriteValue(this.DataHora);
                    writer.WritePropertyName("Topico"); writer.WriteValue(this.Topico);
                    writer.WritePropertyName("Sistema"); writer.WriteValue(this.Sistema);
                    writer.WritePropertyName("Versao"); writer.WriteValue(this.Versao);
                    writer.WritePropertyName("Identidade"); writer.WriteValue(this.Identidade);
                    writer.WritePropertyName("Tag"); writer.WriteValue(this.Tag);
                    writer.WritePropertyName("Texto"); writer.WriteValue(this.Texto);
                    writer.WritePropertyName("Resposta"); writer.WriteValue(this.Resposta);
                    // Stored as its integer value, so Urgente is written as 8 and the setter's
                    // int.TryParse can read it back.
                    writer.WritePropertyName("Prioridade"); writer.WriteValue((int)this.Prioridade);
                    writer.WriteEndObject();
                }
                return builder.ToString();
            }
            set
            {
                // Null or empty input is rejected before parsing; malformed non-empty text is left
                // to JsonTextReader, which throws while reading.
                if (String.IsNullOrEmpty(value))
                    throw new TimeTelemetriaException("Texto json em formato inválido ou vazio");

                using (JsonReader reader = new JsonTextReader(new StringReader(value)))
                {
                    DateTime datahora;
                    string currentProp = null;
                    string currentVal = null;
                    int prioridade;
                    while (reader.Read())
                    {
                        // Structural tokens such as StartObject, and JSON null values, carry no
                        // Value and are skipped, so a property set to null keeps its current
                        // value.
                        if (reader.Value != null)
                        {
                            switch (reader.TokenType)
                            {
                                case JsonToken.PropertyName:
                                    currentProp = reader.Value.ToString();
                                    break;
                                case JsonToken.String:
                                case JsonToken.Integer:
                                // Only string, integer and date values are captured. A boolean or
                                // floating-point value leaves currentVal null, so that property is
                                // dropped when the next property name replaces currentProp.
                                case JsonToken.Date:
                                    currentVal = reader.Value.ToString();
                                    break;
                            }
                            // A pair is applied as soon as both name and value are known. Names
                            // are matched case-insensitively, and unknown names are ignored.
                            if ((currentProp != null) && (currentVal != null))
                            {
                                switch (currentProp.ToUpperInvariant())
                                {
                                    case "IDLOCAL":
                                        // new Guid throws a FormatException for text that is not a
                                        // Guid, which stops the parse with the earlier fields
                                        // already assigned.
                                        this.IdLocal = new Guid(currentVal);
                                        break;
                                    case "IDSERVIDOR":
                                        this.IdServidor = new Guid(currentVal);
                                        break;
                                    case "DATAHORA":
                                        // Date tokens arrive as DateTime.ToString() text in the
                                        // current culture and are parsed back with that same
                                        // culture; text that does not parse leaves DataHora
                                        // unchanged.
                                        if (DateTime.TryParse(currentVal, out datahora))
                                        {
                                            this.DataHora = datahora;
                                        }
                                        break;
                                    case "TOPICO":
                                        this.Topico = currentVal;
                                        break;
                                    case "SISTEMA":
                                        this.Sistema = currentVal;
                                        break;
                                    case "VERSAO":
                                        this.Versao = currentVal;
                                        break;
                                    case "IDENTIDADE":
                                        this.Identidade = currentVal;
                                        break;
                                    case "TAG":
                                        // Reuses the prioridade variable as scratch. A JSON
                                        // integer 5 arrives as "5" and sets Tag to 5, while
                                        // non-numeric text such as "abc" leaves Tag unchanged.
                                        if (int.TryParse(currentVal, out prioridade))
                                        {
                                            this.Tag = prioridade;
                                        }
                                        break;
                                    case "TEXTO":
                                        this.Texto = currentVal;
                                        break;
                                    case "RESPOSTA":
                                        this.Resposta = currentVal;
                                        break;
                                    case "PRIORIDADE":
                                        if (int.TryParse(currentVal, out prioridade))
                                        {
                                            // The cast does not check the range: 8 becomes
                                            // Urgente, but an unlisted value such as 3 is stored
                                            // as an unnamed Prioridade.
                                            this.Prioridade = (Prioridade)prioridade;
                                        }
                                        break;
                                }
                                // Clearing both halves keeps a consumed value from being paired
                                // with the next property name.
                                currentProp = null;
                                currentVal = null;
                            }
                        }
                    }
                }
            }
        }

        public DateTime DataHora { get; set; }

        public string Identidade { get; set; }

        public Guid IdLocal { get; set; }

        public Guid IdServidor { get; set; }

        public Prioridade Prioridade { get; set; }

        public string Sistema { get; set; }

        public int Tag { get; set; }

        public string Texto { get; set; }

        public string Resposta { get; set; }

        public string Topico { get; set; }

        public string Versao { get; set; }

        #endregion PROPRIEDADES

        #region OVERRIDE

        /// <summary>
        /// A space-separated summary of local id, system, version, topic and text; null strings add
        /// nothing between the spaces.
        /// </summary>
        public override string ToString()
        {
            return this.IdLocal.ToString() + " " + this.Sistema + " " + this.Versao + " " + this.Topico + " " + this.Texto;
        }
        #endregion OVERRIDE
    }
    #endregion CLASSE MENSAGEM
}
