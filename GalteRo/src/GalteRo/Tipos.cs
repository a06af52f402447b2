using System;
using System.ComponentModel;
using System.IO;
using Evvalix;

namespace GalteRo
{
    public enum TipoBackup { Básico, Completo }

    public enum TipoAtualizavel { Sim, Não, Erro }

    /// <summary>
    /// Códigos de saída do 7-Zip, mais os erros do próprio backup
    /// </summary>
    public enum Retorno7Zip
    {
        [Description("Sem erros")]
        Sucesso = 0,
        [Description("Aviso (erros não-fatais)")]
        Aviso = 1,
        [Description("Erro fatal")]
        ErroFatal = 2,
        [Description("Erro de linha de comando")]
        ErroLinhaComando = 7,
        [Description("Memória insuficiente")]
        MemoriaInsuficiente = 8,
        [Description("Interrompido pelo usuário")]
        Interrompido = 255,
        [Description("Erro no backup")]
        BackupErro = 1000,
        [Description("Erro não identificado")]
        ErroNaoIdentificado = 1001
    }

    /// <summary>
    /// Método de proxy (os números são os do ajuste ProxyMethod do WinSCP)
    /// </summary>
    public enum ProxyMethod { Nenhum = 0, SOCKS4 = 1, SOCKS5 = 2, HTTP = 3, Telnet = 4, Local = 5 }

    /// <summary>
    /// Registro de log do GalteRo (no log do Evvalix)
    /// </summary>
    public static class TLog
    {
        public static void Add(string mensagem, string tipo = "") => Log.Add(mensagem, tipo);

        public static void Erro(string mensagem) => Log.Add(mensagem, "ERRO");
    }

    public static class MiviTor
    {
        /// <summary>
        /// Pasta de dados comuns do MiviTor (configuração, gatilhos e serviço)
        /// </summary>
        public static readonly string pathBase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PriteTo", "MiviTor");
    }

    /// <summary>
    /// Proxy gravado na configuração
    /// </summary>
    public class ProxyData
    {
        public bool Ativo { get; set; }
        public ProxyMethod Metodo { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public void Load()
        {
            Config c = Config.Instancia();
            Ativo = c.ProxyHabilitado;
            Metodo = c.ProxyMetodo;
            Host = c.ProxyHost;
            Port = c.ProxyPort;
            Username = c.ProxyUser;
            Password = c.ProxyPassword;
        }
    }
}
