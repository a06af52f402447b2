/*
 * Stand-in for the WinSCP .NET assembly (the WinSCP package is not served here), with only the
 * members MiviTor_Uploader uses. It runs no WinSCP executable (ExecutablePath is kept, unused):
 * Protocol.Scp is done over SFTP with SSH.NET and Protocol.Ftp with .NET's FtpWebRequest. It does
 * not check the SSH host key (SshHostKeyFingerprint is kept, unused). The proxy raw settings
 * (ProxyMethod 1 SOCKS4, 2 SOCKS5, 3 HTTP, ProxyHost, ProxyPort, ProxyUsername, ProxyPassword)
 * are handed to SSH.NET's proxy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Renci.SshNet;

namespace WinSCP
{
    public enum Protocol { Ftp, Scp }

    public enum TransferMode { Binary }

    public enum OverwriteMode { Overwrite }

    [Flags]
    public enum EnumerationOptions { None = 0, MatchDirectories = 1 }

    public class SessionOptions
    {
        internal readonly Dictionary<string, string> RawSettings = new Dictionary<string, string>();

        public string HostName { get; set; }
        /// <summary>
        /// Used as given, so 0 yields port 0 here; WinSCP instead takes 0 to mean the protocol's
        /// default port.
        /// </summary>
        public int PortNumber { get; set; }
        public Protocol Protocol { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string SshHostKeyFingerprint { get; set; }

        public void AddRawSettings(string nome, string valor) => RawSettings[nome] = valor;
    }

    public class TransferOptions
    {
        public TransferMode TransferMode { get; set; }
        public OverwriteMode OverwriteMode { get; set; }
    }

    public class TransferOperationResult
    {
        public List<Exception> Failures { get; } = new List<Exception>();
        public bool IsSuccess => Failures.Count == 0;
    }

    public class RemoteFileInfo
    {
        public string Name { get; internal set; }
        public bool IsDirectory { get; internal set; }
        public long Length { get; internal set; }
    }

    public class RemoteDirectoryInfo
    {
        public List<RemoteFileInfo> Files { get; } = new List<RemoteFileInfo>();
    }

    public class FileTransferProgressEventArgs : EventArgs
    {
        public string FileName { get; internal set; }
        /// <summary>De 0 a 1</summary>
        public double FileProgress { get; internal set; }
    }

    public class TransferEventArgs : EventArgs
    {
        public string FileName { get; internal set; }
        public string Destination { get; internal set; }
    }

    public delegate void FileTransferProgressEventHandler(object sender, FileTransferProgressEventArgs e);

    public delegate void FileTransferredEventHandler(object sender, TransferEventArgs e);

    public sealed class Session : IDisposable
    {
        private SftpClient sftp;
        private SessionOptions opcoes;

        public string ExecutablePath { get; set; }
        public bool Opened { get; private set; }

        public event FileTransferProgressEventHandler FileTransferProgress;
        public event FileTransferredEventHandler FileTransferred;

        /// <summary>
        /// Conecta e faz login; lança exceção quando não consegue
        /// </summary>
        public void Open(SessionOptions sessionOptions)
        {
            // A second Open is not refused here, unlike WinSCP, which throws when the session is
            // already open. FTP failures surface as WebException rather than WinSCP's session
            // exceptions.
            opcoes = sessionOptions;
            if (opcoes.Protocol == Protocol.Scp)
            {
                sftp = new SftpClient(Conexao(opcoes));
                sftp.Connect();
            }
            else
            {
                using (FtpWebResponse r = (FtpWebResponse)Ftp("", WebRequestMethods.Ftp.PrintWorkingDirectory).GetResponse())
                {
                }
            }
            Opened = true;
        }

        public void Close()
        {
            if (sftp != null)
            {
                if (sftp.IsConnected)
                    sftp.Disconnect();
                sftp.Dispose();
                sftp = null;
            }
            Opened = false;
        }

        public void Dispose() => Close();

        /// <summary>
        /// options is ignored, localPath is one file with no wildcards, and remotePath is taken as
        /// the full target name. FileTransferred fires only on success, unlike WinSCP, which also
        /// raises it for a failed file with Error set.
        /// </summary>
        public TransferOperationResult PutFiles(string localPath, string remotePath, bool remove = false, TransferOptions options = null)
        {
            var resultado = new TransferOperationResult();
            try
            {
                FtpWebRequest pedido = sftp == null ? Ftp(remotePath, WebRequestMethods.Ftp.UploadFile) : null;
                using (FileStream origem = File.OpenRead(localPath))
                using (Stream destino = pedido == null ? sftp.Create(remotePath) : pedido.GetRequestStream())
                {
                    var buffer = new byte[32768];
                    long enviado = 0;
                    int n;
                    while ((n = origem.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        destino.Write(buffer, 0, n);
                        enviado += n;
                        FileTransferProgress?.Invoke(this, new FileTransferProgressEventArgs { FileName = localPath, FileProgress = (double)enviado / origem.Length });
                    }
                }
                pedido?.GetResponse().Close();
                if (remove)
                    File.Delete(localPath);
                FileTransferred?.Invoke(this, new TransferEventArgs { FileName = localPath, Destination = remotePath });
            }
            catch (Exception ex)
            {
                resultado.Failures.Add(ex);
            }
            return resultado;
        }

        /// <summary>
        /// Works only over SFTP; an FTP session gets InvalidOperationException here, while WinSCP
        /// lists FTP directories too.
        /// </summary>
        public RemoteDirectoryInfo ListDirectory(string path)
        {
            var d = new RemoteDirectoryInfo();
            foreach (var f in Sftp.ListDirectory(path))
                d.Files.Add(new RemoteFileInfo { Name = f.Name, IsDirectory = f.IsDirectory, Length = f.Length });
            return d;
        }

        public void CreateDirectory(string path) => Sftp.CreateDirectory(path);

        public IEnumerable<RemoteFileInfo> EnumerateRemoteFiles(string path, string mask, EnumerationOptions options)
        {
            // Only * and ? are translated, a narrower mask syntax than WinSCP's file masks.
            var filtro = new Regex("^" + Regex.Escape(mask).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
            return ListDirectory(path).Files.Where(f => f.Name != "." && f.Name != ".." && filtro.IsMatch(f.Name) &&
                (!f.IsDirectory || options.HasFlag(EnumerationOptions.MatchDirectories)));
        }

        private SftpClient Sftp => sftp ?? throw new InvalidOperationException("Sessão SFTP não está aberta");

        private FtpWebRequest Ftp(string caminho, string metodo)
        {
            var pedido = (FtpWebRequest)WebRequest.Create(new Uri("ftp://" + opcoes.HostName + ":" + opcoes.PortNumber + "/" + caminho));
            pedido.Method = metodo;
            pedido.UseBinary = true;
            pedido.Credentials = new NetworkCredential(opcoes.UserName, opcoes.Password);
            return pedido;
        }

        private static ConnectionInfo Conexao(SessionOptions o)
        {
            var senha = new PasswordAuthenticationMethod(o.UserName, o.Password);
            o.RawSettings.TryGetValue("ProxyMethod", out string metodo);
            ProxyTypes tipo = metodo == "1" ? ProxyTypes.Socks4 : metodo == "2" ? ProxyTypes.Socks5 : metodo == "3" ? ProxyTypes.Http : ProxyTypes.None;
            if (tipo == ProxyTypes.None)
                return new ConnectionInfo(o.HostName, o.PortNumber, o.UserName, senha);
            o.RawSettings.TryGetValue("ProxyHost", out string host);
            o.RawSettings.TryGetValue("ProxyPort", out string porta);
            o.RawSettings.TryGetValue("ProxyUsername", out string usuario);
            o.RawSettings.TryGetValue("ProxyPassword", out string senhaProxy);
            return new ConnectionInfo(o.HostName, o.PortNumber, o.UserName, tipo, host, int.Parse(porta), usuario, senhaProxy, senha);
        }
    }
}
