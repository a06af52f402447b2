/*
 * Sends a file to a remote host through a WinSCP Session, either over FTP to a host the caller
 * names or over SCP into a per-client folder, and reports progress through the static OnUpload
 * event and an optional Evvalix.WWindow. The static constructor chooses Host and Port from
 * Config.Desenvolvimento, prepares the folder under common application data and extracts
 * WinSCP.exe from an embedded 7-Zip resource; each upload calls VerificarBinarios again before it
 * opens a session. ConfigurarProxy adds raw proxy settings only when the machine's proxy is active
 * and answers a ping. The static fields _tamanho, _arquivo, sw and w are shared by the upload
 * methods and the transfer event handlers, so they hold the state of only one upload at a time.
 */
using Evvalix.Extensões;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using GalteRo;
using WinSCP;

namespace MiviTor_Uploader
{
    /// <summary>
    /// Usa FTP para enviar arquivos para o WebService da TI
    /// </summary>
    public static class Uploader
    {
        /// <summary>
        /// Set from the local file's length just before the transfer starts, and used by the
        /// progress handler to turn a fraction into bytes. It keeps the last upload's value after
        /// that upload ends.
        /// </summary>
        private static long _tamanho = 0;
        public static long Tamanho
        {
            get { return _tamanho; }
        }
        private static string _arquivo = "";
        public static string Arquivo
        {
            get { return _arquivo; }
        }
        /// <summary>
        /// Every call to Status overwrites this, with an empty string when no message is given. The
        /// upload methods also set it directly on their early-return failures.
        /// </summary>
        public static string LastMessage { get; private set; }
        /// <summary>
        /// Guardar o tempo do início do evento
        /// </summary>
        static Stopwatch sw = new Stopwatch();
        /// <summary>
        /// Local onde será extraído o WinSCP e os binários necessários,
        /// como o que faz compactação
        /// </summary>
        static string WinSCPPath = "";
        /// <summary>
        /// Host is read only for reporting, in UploadEventArgs and in the Conectado window text;
        /// the upload methods choose their own host and port, and Port is not read by them.
        /// </summary>
        public static readonly string Host = "ralnetor.example";
        public static int Port = 2225;
        /// <summary>
        /// Runs once, before Uploader is first used, and loads Config at that point. If the folder
        /// cannot be created, WinSCPPath becomes empty, so VerificarBinarios and both upload
        /// methods return false with "WinSCP indisponível".
        /// </summary>
        static Uploader()
        {
            if (Config.Instancia().Desenvolvimento)
            {
                Host = "ralnetor-dev.example";
                Port = 22;
            }
            // Se Winscp não puder ser extraído, nem tenta
            WinSCPPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "PriteTo",
                "MiviTor",
                "WinSCP.EXE");
            var pasta = Path.GetDirectoryName(WinSCPPath);
            if (!Directory.Exists(pasta))
            {
                try
                {
                    Directory.CreateDirectory(pasta);

                    TLog.Add("CRIAR PASTA " + pasta, "UPLOADER");
                }
                catch (Exception ex)
                {
                    TLog.Erro("CRIAR PASTA " + pasta + " : " + ex.Message);
                    WinSCPPath = "";
                }
            }
            // A failure here is only logged; each upload retries the check before connecting.
            VerificarBinarios(false);
        }
        /// <summary>
        /// Coloca no arquivo .exe os binarios para fazer upload
        /// s7za e WinSCP
        /// </summary>
        public static bool VerificarBinarios(bool reinstalar)
        {
            // An empty path means the folder setup in the static constructor failed.
            if (string.IsNullOrEmpty(WinSCPPath))
                return false;
            if (File.Exists(WinSCPPath))
            {
                if (!reinstalar)
                    return true;
                // This delete runs outside the try block, so an exception from it goes to the
                // caller instead of being logged.
                File.Delete(WinSCPPath);
            }
            try
            {
                // Success requires both that Extrair returns true and that WinSCP.exe exists
                // afterwards; if Extrair returns true but the file is missing, the method logs
                // that case and returns false.
                bool ok = SevenZip.Extrair(GalteRo.Properties.Resources.WinSCP, Path.GetDirectoryName(WinSCPPath), out string sSaida, false, out Retorno7Zip retorno);
                if (!ok)
                {
                    TLog.Erro("GERAÇÃO ARQUIVO " + WinSCPPath + ": " + sSaida + " -> " + retorno.Description());
                    return false;
                }
                if (File.Exists(WinSCPPath))
                {
                    TLog.Add("Arquivo " + WinSCPPath + " gravado", "BINARIOS");
                    return true;
                }
                TLog.Erro("Arquivo " + WinSCPPath + " não foi gerado e não houve exceção");
            }
            catch (Exception ex)
            {
                TLog.Erro("GERAÇÃO ARQUIVO " + WinSCPPath + ": " + ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Configura um SessionOption para colocar o proxy ativo,
        /// caso de tudo ALIAS a máquina esteja configurada com Proxy
        /// </summary>
        /// <param name="sessionOptions"></param>
        /// <param name="w"></param>
        static void ConfigurarProxy(SessionOptions sessionOptions, Evvalix.WWindow w = null)
        {
            // Verifica se a máquina está configurada para Proxy e
            // consegue extrair dados do proxy ativo
            ProxyData pd = new ProxyData();
            // pd.Load reads the machine's proxy configuration. When Ativo is false, sessionOptions
            // is left untouched.
            pd.Load();
            if (pd.Ativo)
            {
                // Caso Proxy ativo, consegue atingir o host de proxy?
                string textoAnterior = "";
                if (w != null)
                {
                    textoAnterior = w.Texto;
                    w.Texto = "Verificando proxy em " + pd.Host;
                }
                Ping pingSender = new Ping();
                // Ping.Send blocks until it gets a reply or times out. Any status other than
                // Success skips the proxy settings, and the session then connects directly.
                PingReply reply = pingSender.Send(pd.Host);
                if (reply.Status == IPStatus.Success)
                {
                    // WinSCP receives the proxy method as the integer value of pd.Metodo, not its
                    // name.
                    sessionOptions.AddRawSettings("ProxyMethod", ((int)pd.Metodo).ToString());
                    sessionOptions.AddRawSettings("ProxyHost", pd.Host);
                    sessionOptions.AddRawSettings("ProxyPort", pd.Port.ToString());
                    sessionOptions.AddRawSettings("ProxyUsername", pd.Username);
                    sessionOptions.AddRawSettings("ProxyPassword", pd.Password);
                }
                else
                {
                    if (w != null)
                    {
                        string txErro = "Não foi possível identificar o Proxy em (" + pd.Host + "): " + reply.Status.ToString();

                        // With a window open, the failure is shown to the user; without one it is
                        // only logged.
                        Evvalix.Funcoes.Erro(txErro + "\n\nNão serão utilizadas as configurações de proxy");
                    }
                    else
                        TLog.Add("PROXY (" + pd.Host + "): " + reply.Status.ToString(), "ERRO");
                }
                // Restores the window text that was replaced while the proxy was being checked.
                if (w != null)
                    w.Texto = textoAnterior;
            }
        }
        /// <summary>
        /// Executa o upload do arquivo para um host usando FTP
        /// </summary>
        /// <param name="arquivo"></param>
        /// <returns></returns>
        public static bool FTPUpload(string arquivo, string host, string username, string password, string pasta, bool GUI = true, bool somenteTeste = false)
        {
            if (!VerificarBinarios(false))
            {
                LastMessage = "WinSCP indisponível";
                return false;
            }
            bool envio = false;
            if (!somenteTeste && !File.Exists(arquivo))
            {
                LastMessage = "Arquivo [" + arquivo + "] inexistente";
                return false;
            }
            // In test mode, GetTempFileName creates an empty file, which keeps the FileInfo call
            // below working. That file is deleted before returning.
            if (somenteTeste)
            {
                arquivo = Path.GetTempFileName();
            }
            // The port is fixed at 2225 here; neither the Port field nor Config is consulted.
            SessionOptions sessionOptions = new SessionOptions
            {
                HostName = host,
                PortNumber = 2225,
                Protocol = Protocol.Ftp,
                UserName = username,
                Password = password,
            };
            // Any window left open by an earlier call is closed first. When GUI is false, w keeps
            // its previous value and is still passed to ConfigurarProxy and updated by Status.
            if (GUI)
            {
                if (w != null)
                    Evvalix.WWindow.Close(ref w);
                w = new Evvalix.WWindow("Enviando por FTP", Evvalix.WWindow.Tipo.Loading, null, -1) { Texto = "Criando sessão..." };
            }
            ConfigurarProxy(sessionOptions, w);

            Session session = new Session();
            try
            {
                session.FileTransferProgress += Session_FileTransferProgress;
                session.FileTransferred += Session_FileTransferred;
                session.ExecutablePath = WinSCPPath;
                Status(StatusUpload.Conectando);
                if (GUI)
                {
                    w.Texto = "Conectando em " + host + "...";
                }
                // Open throws when the connection fails, and the catch below reports the exception
                // message; the Opened check covers the case where it returns without opening.
                session.Open(sessionOptions);
                FileInfo fi = new FileInfo(arquivo);
                _tamanho = fi.Length;
                _arquivo = arquivo;

                // Verifica se a sessão ativou. Caso contrário manda mensagem de erro
                if (!session.Opened)
                {
                    Status(StatusUpload.Erro, "Conexão não foi possível");
                }
                else
                {
                    if (!somenteTeste)
                    {
                        sw.Restart();
                        TransferOperationResult transferResult;
                        // The remote path is pasta + "/" + file name, or the bare file name when
                        // pasta is empty. For example, pasta "in" and C:\b\x.zip give "in/x.zip".
                        // Passing false keeps the local file, and Overwrite replaces any remote
                        // file with that name.
                        transferResult = session.PutFiles(arquivo, (!string.IsNullOrEmpty(pasta) ? pasta + "/" : "") + (Path.GetFileName(arquivo)), false, new TransferOptions() { TransferMode = TransferMode.Binary, OverwriteMode = OverwriteMode.Overwrite });

                        // Verifica se houve erro
                        envio = transferResult.IsSuccess;

                        if (envio)
                            Status(StatusUpload.Enviado);
                        else
                            Status(StatusUpload.Erro, transferResult.Failures[0].Message);
                    }
                    else
                        // Somente testar a conexão
                        envio = true;
                    session.Close();
                    // Desconectado falls into the default case of Status, which clears LastMessage
                    // and raises no event.
                    Status(StatusUpload.Desconectado);
                }
            }
            catch (Exception ex)
            {
                // On an exception, envio stays false, so the method returns false after the
                // cleanup below.
                Status(StatusUpload.Erro, ex.Message);
                session.Close();
            }
            // This cleanup runs after the catch block, so the window is closed and the test file
            // removed on both success and failure.
            if (GUI)
                Evvalix.WWindow.Close(ref w);
            if (somenteTeste)
            {
                File.Delete(arquivo);
            }
            return envio;
        }
        /// <summary>
        /// Executa o upload do arquivo para o host
        /// </summary>
        /// <param name="arquivo"></param>
        /// <returns></returns>
        public static bool SSHUpload(string arquivo, string cliente, bool GUI)
        {
            if (!VerificarBinarios(false))
            {
                LastMessage = "WinSCP indisponível";
                return false;
            }
            // The existence of this local folder, not Config.Desenvolvimento, chooses between the
            // two hosts and ports below.
            var DEV = Directory.Exists("A:\\C#");
            var envio = false;
            // This closes any earlier window even when GUI is false, so in that case w is null for
            // the rest of the call.
            if (w != null)
                Evvalix.WWindow.Close(ref w);
            if (GUI)
                w = new Evvalix.WWindow("Envio para RalneTor", Evvalix.WWindow.Tipo.Janela, null, -1) { Texto = "Identificando host da sessão..." };
            string host = (DEV ? "192.168.25.31" : "ralnetor.example");
            // The SCP session accepts the server only if its key matches SshHostKeyFingerprint.
            SessionOptions sessionOptions = new SessionOptions
            {
                HostName = host,
                PortNumber = (DEV ? 22 : 2225),
                Protocol = Protocol.Scp,
                UserName = "Backups",
                Password = "YOUR_PASSWORD",
                SshHostKeyFingerprint = "ssh-ed25519 256 YOUR_HOST_KEY_FINGERPRINT"
            };

            ConfigurarProxy(sessionOptions, w);
            if (GUI)
                w.Texto = "Criando sessão...";

            Session session = new Session();
            // There is no catch block, so exceptions from Open, ListDirectory or PutFiles reach
            // the caller after the session is closed, and the window close below is skipped.
            try
            {
                session.FileTransferProgress += Session_FileTransferProgress;
                session.FileTransferred += Session_FileTransferred;
                session.ExecutablePath = WinSCPPath;
                Status(StatusUpload.Conectando);
                session.Open(sessionOptions);
                if (!session.Opened)
                {
                    // Verifica se a sessão ativou. Caso contrário manda mensagem de erro
                    Status(StatusUpload.Erro, "Conexão não foi possível");
                }
                else
                {
                    Status(StatusUpload.Conectado);
                    // Verificar se a pasta do cliente existe
                    RemoteDirectoryInfo directory = session.ListDirectory("./uploads/");

                    bool existe = false;
                    for (int i = 0; i < directory.Files.Count; i++)
                    {
                        // The folder name is matched without regard to case, so an existing folder
                        // whose name differs from cliente only in letter case counts as found.
                        if (directory.Files[i].IsDirectory && directory.Files[i].Name.Equals(cliente, StringComparison.InvariantCultureIgnoreCase))
                        {
                            existe = true;
                            break;
                        }
                    }
                    if (!existe)
                    {
                        session.CreateDirectory("./uploads/" + cliente);
                    }
                    Status(StatusUpload.Mensagem, "Verificando arquivo já existente");
                    // The file name is used as the mask, so only an entry with that exact name is
                    // returned. Only the first match is checked.
                    var lista = session.EnumerateRemoteFiles("./uploads/" + cliente, Path.GetFileName(arquivo),
                        EnumerationOptions.MatchDirectories).ToList();
                    bool mesmoTamanho = false;
                    FileInfo fi = new FileInfo(arquivo);

                    _tamanho = fi.Length;
                    _arquivo = arquivo;
                    // An equal length counts as already sent. For example, a 1048576-byte local
                    // file with a 1048576-byte remote copy is not uploaded, and the method returns
                    // false with an Erro status.
                    if (lista.Count() > 0 && lista[0].Length == fi.Length)
                        mesmoTamanho = true;
                    if (!mesmoTamanho)
                    {
                        sw.Restart();
                        // Enviar arquivo
                        Status(StatusUpload.Enviando);
                        //Transferindo o arquivo .zip
                        envio = session.PutFiles(arquivo, "./uploads/" + cliente + "/" + Path.GetFileName(arquivo)).IsSuccess;
                    }
                    else
                    {
                        Status(StatusUpload.Erro, "Arquivo já existente no host");
                    }
                }
            }
            finally
            {
                // Runs on every path, including exceptions.
                session.Close();
            }
            if (GUI)
                Evvalix.WWindow.Close(ref w);
            return envio;
        }

        /// <summary>
        /// FileProgress is the transferred fraction of the current file, from 0 to 1. Dividing
        /// elapsed time by it estimates the full duration: 30 s at 0.25 gives Total 120 s, Falta 90
        /// s, and Enviado a quarter of _tamanho. Returning early on 0 avoids dividing by zero.
        /// </summary>
        private static void Session_FileTransferProgress(object sender, FileTransferProgressEventArgs e)
        {
            if (e.FileProgress == 0)
                return;

            double total = sw.Elapsed.TotalSeconds / e.FileProgress;

            Status(new UploadEventArgs()
            {
                Total = TimeSpan.FromSeconds(total),
                Falta = TimeSpan.FromSeconds(total - sw.Elapsed.TotalSeconds),
                Enviado = (long)Math.Round(_tamanho * e.FileProgress, 0),
                Tamanho = _tamanho,
                Status = StatusUpload.Enviando
            });
        }
        /// <summary>
        /// Stops the shared stopwatch, so Total reports the time measured since the upload method
        /// restarted it.
        /// </summary>
        private static void Session_FileTransferred(object sender, TransferEventArgs e)
        {
            sw.Stop();
            Status(new UploadEventArgs()
            {
                Total = TimeSpan.FromSeconds(sw.Elapsed.TotalSeconds),
                Falta = TimeSpan.FromSeconds(0),
                Enviado = _tamanho,
                Status = StatusUpload.Enviado
            });
        }

        /// <summary>
        /// The progress window shared by both upload methods and both Status overloads; it is
        /// replaced or closed at the start of each upload.
        /// </summary>
        private static Evvalix.WWindow w;
        /// <summary>
        /// Only Conectando, Conectado, Mensagem and Erro raise OnUpload; every other status returns
        /// in the default case after only clearing or setting LastMessage. The event text is the
        /// fixed prefix plus msg, for example "Conectando..." followed by any extra message.
        /// </summary>
        private static void Status(StatusUpload status, string msg = "")
        {
            LastMessage = msg;

            UploadEventArgs ue = new UploadEventArgs() { Status = status, Host = Host, Mensagem = "", Tamanho = _tamanho };
            switch (status)
            {
                case StatusUpload.Conectando:
                    ue.Mensagem = "Conectando...";
                    if (w != null)
                        w.Texto = ue.Mensagem;
                    break;
                case StatusUpload.Conectado:
                    ue.Mensagem = "Conectado";
                    if (w != null)
                        w.Texto = ue.Mensagem + " em " + ue.Host;
                    break;
                case StatusUpload.Mensagem:
                case StatusUpload.Erro:
                    ue.Mensagem = "";
                    if (w != null)
                        w.Texto = msg;
                    break;
                default:
                    return;
            }
            ue.Mensagem += msg;
            // Evitar exceção por causa de OnUpload não inicializado
            if (OnUpload != null)
                OnUpload(ue);
        }
        /// <summary>
        /// The progress window counts in KB. Its maximum is reset when a new transfer starts
        /// (Enviado 0) or when the file is larger than the current maximum; for example, a 3 GB
        /// file gives 3145728 KB. Desconectado closes the window. OnUpload is raised for every
        /// status whenever it has subscribers.
        /// </summary>
        private static void Status(UploadEventArgs e)
        {
            // Mudar de janela, se houver
            if (w != null)
            {
                switch (e.Status)
                {
                    case StatusUpload.Enviando:
                        if (e.Enviado == 0 || w.ProgressoMaximo < (int)(e.Tamanho / 1024)) // em KB: cabe em int acima de 2 GB
                            w.ProgressoMaximo = (int)(e.Tamanho / 1024);
                        w.SetProgresso((int)(e.Enviado / 1024), "Enviando...");
                        break;
                    case StatusUpload.Enviado:
                        w.Texto = "Arquivo enviado!";
                        break;
                    case StatusUpload.Desconectado:
                        Evvalix.WWindow.Close(ref w);
                        break;
                }
            }
            if (OnUpload != null)
            {
                OnUpload(e);
            }
        }
        public delegate void UploadHandler(UploadEventArgs e);
        /// <summary>
        /// OnUpload is static, so a subscriber stays attached across every later upload until it is
        /// removed.
        /// </summary>
        public static event UploadHandler OnUpload;
    }

    /// <summary>
    /// The field initializers copy Uploader.Host, Arquivo and Tamanho when each instance is
    /// created. In FTPUpload, for example, the Conectando event is built before _arquivo is
    /// assigned, so it carries the previous upload's file and size.
    /// </summary>
    public class UploadEventArgs : EventArgs
    {
        public string Mensagem;
        public StatusUpload Status;
        public string Host = Uploader.Host;
        public string Arquivo = Uploader.Arquivo;
        public long Tamanho = Uploader.Tamanho;
        public long Enviado;
        public TimeSpan Falta;
        public TimeSpan Total;
    }
}
