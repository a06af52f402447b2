/*
 * Plain field containers whose upper-case names match keys in the host's JSON replies, with all
 * values kept as text. GetSistemas and GetTopicos deserialize arrays into _Sistema and _Topico.
 */
namespace TimeTelemetria
{
    #region Mensagem para Query
    /// <summary>
    /// Diagnosticos referentes a informações de uso de sistemas
    /// </summary>
    public class _Mensagem
    {
        public string ID;
        public string QUANDO;
        public string DATUPD;
        public string IP;

        public string IDLOCAL;
        public string IDSERVIDOR;

        public string DATAHORA;

        public string TOPICO;
        public string SISTEMA;
        public string VERSAO;
        public string IDENTIDADE;
        public string TAG;
        public string TEXTO;
        public string RESPOSTA;
        public string AUTORRESPOSTA;
        public string PRIORIDADE;
    }

    public class _Sistema
    {
        public string SISTEMA;
        /// <summary>
        /// The count as text, which the caller parses to an integer, using 0 when parsing fails.
        /// </summary>
        public string C;
    }

    public class _Topico
    {
        public string TOPICO;
        public string C;
    }
    #endregion Mensagem para Query
}
