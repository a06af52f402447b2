/*
 * Sends a local file to a fixed SFTP server under Home plus a per-user folder, and checks a remote
 * copy by comparing its md5sum with a given hash. Each connection comes from connectionInfo with
 * password login, going through an HTTP proxy when proxyHost is set. A server is accepted only if
 * its host key fingerprint equals expectedFingerPrint. That fingerprint is shared static state
 * filled by Chave from the caller's key text, and only Upload stores one, so CheckArquivo relies
 * on an earlier Upload call in the same process. All members are static.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Evvalix;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace MitaDor
{
    public class SSHUploadL : Form
    {
        /// <summary>
        /// Sixteen bytes compared against the server's fingerprint. Chave overwrites them in place
        /// and CheckHostKey reads them.
        /// </summary>
        private static byte[] expectedFingerPrint = new byte[16];

        private static readonly string host;

        private static readonly string password;

        private static readonly int port;

        private static readonly string user;

        /// <summary>
        /// Remote root prepended to every user folder and file path.
        /// </summary>
        public static string Home = "/Backup/MiviTorUploads";

        public static string LastMessage { get; private set; }

        /// <summary>
        /// The proxy settings are public and read on each connection, so they must be set before
        /// calling Upload or CheckArquivo. proxyPort is used only when proxyHost is not empty.
        /// </summary>
        public static string proxyHost = null;

        public static string proxyPassword = null;

        public static int proxyPort = 8080;

        public static string proxyUsername = null;

        private static void Chave(string chave)
        {
            // Key text without a comma leaves the stored fingerprint unchanged. Otherwise each
            // part is a decimal byte, so "10,255" writes 10 and 255 into the first two slots. More
            // than 16 parts, or a value outside 0 to 255, throws.
            if (chave.Contains(","))
            {
                string[] bytes = chave.Split(',');
                for (int i = 0; i < bytes.Length; i++)
                {
                    expectedFingerPrint[i] = byte.Parse(bytes[i]);
                }
            }
        }

        static SSHUploadL()
        {
            // Whether a fixed local folder exists selects the development host. The port is the
            // same either way.
            bool desenvolvimento = Directory.Exists("B:\\Projetos_C#");
            host = (desenvolvimento ? "192.168.25.31" : "backup-server.example");
            port = (desenvolvimento ? 2221 : 2221);
            user = "backupuser";
            password = "<PASSWORD>";
            LastMessage = "";
        }

        /// <summary>
        /// Formats a fingerprint as upper-case hex pairs, each followed by a space: {10, 255} gives
        /// "0A FF ".
        /// </summary>
        public static string Keys(byte[] fingerprint)
        {
            string texto = "";
            for (int i = 0; i < fingerprint.Length; i++)
            {
                texto = texto + fingerprint[i].ToString("X2") + " ";
            }
            return texto;
        }

        public static bool Upload(string arquivoOrigem, string pastaUsuario, bool GUI, string chave)
        {
            Log.Add("Função upload.");
            Chave(chave);
            pastaUsuario = Home + "/" + pastaUsuario;
            // CheckFolder uses its own connection and creates the folder if it is missing. The
            // upload then opens a second connection.
            if (!CheckFolder(pastaUsuario, chave))
            {
                return false;
            }
            if (GUI)
                MessageBox.Show(arquivoOrigem + "\n" + pastaUsuario);
            bool result = false;
            using (SftpClient client = new SftpClient(connectionInfo()))
            {
                client.HostKeyReceived += Client_HostKeyReceived;
                try
                {
                    client.Connect();
                    Log.Add("Iniciando upload.");
                    result = new UploadBKP(client, pastaUsuario, arquivoOrigem).ShowDialog() == DialogResult.OK; // OK só quando o envio terminou
                    Log.Add("Finalizando upload.");
                    return result;
                }
                catch (Exception ex)
                {
                    // Connection or dialog failures are logged and give false, because result is
                    // set only when the dialog returns.
                    Log.Add("1ERRO: " + ex.Message);
                    return result;
                }
            }
        }

        private static bool CheckFolder(string folder, string chave)
        {
            Chave(chave);
            Log.Add("Checando se pasta existe:" + folder);
            bool result = false;
            using (SftpClient client = new SftpClient(connectionInfo()))
            {
                Log.Add("SftpCliente cliado");
                client.HostKeyReceived += Client_HostKeyReceived;
                try
                {
                    // Sends a keep-alive every minute while the session is connected.
                    client.KeepAliveInterval = new TimeSpan(0, 1, 0);
                    Log.Add("SftpCliente conectando");
                    client.Connect();
                    Log.Add("SftpCliente conectado");
                    // A missing folder is created, and existence is then checked again so the
                    // result reflects the server's state after the attempt. Any exception leaves
                    // result false.
                    if (!client.Exists(folder))
                    {
                        Log.Add("Diretório " + folder + " não existe");
                        client.CreateDirectory(folder);
                        Log.Add("Diretório " + folder + " criado");
                    }
                    if (client.Exists(folder))
                    {
                        Log.Add("Diretório " + folder + " existe");
                        result = true;
                    }
                }
                catch (Exception ex)
                {
                    Log.Add("2" + ex.Message + " Comando:" + folder);
                }
            }
            Log.Add($"retornando {result}");
            return result;
        }

        public static bool CheckArquivo(string pastausuario, string arquivo, string md5)
        {
            Log.Add("Checando se arquivo existe.");
            string pasta = Home + "/" + pastausuario;
            string path = Home + "/" + pastausuario + "/" + arquivo;
            bool md5Igual = false;
            SshCommand sshCommand = null;
            using (SshClient client = new SshClient(connectionInfo()))
            {
                client.HostKeyReceived += Client_HostKeyReceived;
                try
                {
                    client.KeepAliveInterval = new TimeSpan(0, 1, 0);
                    client.Connect();
                    // CheckFolder opens its own SFTP session with the stored fingerprint, while
                    // this SSH session stays open for the commands below.
                    if (!CheckFolder(pasta, ""))
                    {
                        Log.Add("pasta não existe " + pasta);
                        // This block runs only when the folder could not be confirmed. Each step's
                        // exit status decides whether to go on, and a failure at the last step
                        // returns false whatever the mkdir returns.
                        if (ExecutaComando(client, out var retorno, "cd /") != 0)
                        {
                            Log.Add("Comando executado:net use V: /d Retorno:" + retorno);
                        }
                        int status = ExecutaComando(client, out retorno, "cd /");
                        if (status != 0)
                        {
                            return false;
                        }
                        status = ExecutaComando(client, out retorno, "cd /volume4");
                        if (status != 0)
                        {
                            status = ExecutaComando(client, out retorno, "mkdir v:\\MiviTorUploads");
                            if (status != 0)
                            {
                                Log.Add("Não foi possivel criar diretório v:\\MiviTorUploads Retorno:" + retorno);
                                return false;
                            }
                        }
                        status = ExecutaComando(client, out retorno, "cd /volume4/Backup");
                        if (status != 0)
                        {
                            status = ExecutaComando(client, out retorno, "mkdir v:\\MiviTorUploads\\" + Aspas(pastausuario));
                            if (status != 0)
                            {
                                Log.Add("Não foi possivel criar diretório v:\\MiviTorUploads\\" + pastausuario + " Retorno:" + retorno);
                            }
                            return false;
                        }
                    }
                    string comandoMD5 = "md5sum " + Aspas(path);
                    Log.Add("vai executar comando " + comandoMD5);
                    // find exits with a nonzero status when the path does not exist, so a missing
                    // file returns false before any hashing.
                    sshCommand = client.CreateCommand("find " + Aspas(path));
                    sshCommand.Execute();
                    if (sshCommand.ExitStatus != 0)
                    {
                        Log.Add("4Comando para verificar se existe arquivo(Arquivo inexistente)");
                        return false;
                    }
                    Log.Add("vai executar comando 2 " + sshCommand.CommandText);
                    sshCommand = client.CreateCommand(comandoMD5);
                    string saida = sshCommand.Execute();
                    // If md5sum fails, md5Igual stays false and false is returned.
                    if (sshCommand.ExitStatus == 0)
                    {
                        Log.Add("coamando executado ==0");
                        try
                        {
                            // md5sum prints the hash, spaces, then the path, and the path starts
                            // with Home's slash. The trimmed text before the first '/' is
                            // therefore the hash: "ab12  /Backup/..." gives "ab12". The comparison
                            // is case-sensitive, and md5sum prints lower-case hex.
                            string md5Remoto = saida.Split('/')[0].Trim();
                            md5Igual = md5.Equals(md5Remoto);
                            Log.Add($"MD5 dos arquivos iguais {md5Igual}");
                        }
                        catch
                        {
                            Log.Add($"5ERRO: Comando executado {sshCommand}, retorno {saida}");
                            return false;
                        }
                    }
                    return md5Igual;
                }
                catch (Exception ex)
                {
                    Log.Add("6ERRO: " + ex.Message + " Comando:" + sshCommand?.CommandText);
                    return false;
                }
            }
        }

        private static string Aspas(string valor)
        {
            // Wraps a value in single quotes for the remote shell and turns each embedded quote
            // into '\'', so O'Neil becomes 'O'\''Neil'. A null value becomes ''.
            return "'" + (valor ?? "").Replace("'", "'\\''") + "'";
        }

        private static int ExecutaComando(SshClient client, out string retorno, string comando)
        {
            // Returns the command's exit status and hands back its standard output through
            // retorno.
            SshCommand sshCommand = client.CreateCommand(comando);
            retorno = sshCommand.Execute();
            return sshCommand.ExitStatus;
        }

        private static bool CheckHostKey(byte[] FingerPrint)
        {
            // A fingerprint of a different length is rejected before any byte is compared.
            if (FingerPrint.Length != expectedFingerPrint.Length)
            {
                return false;
            }
            for (int i = 0; i < FingerPrint.Length; i++)
            {
                if (expectedFingerPrint[i] != FingerPrint[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static void Client_HostKeyReceived(object sender, HostKeyEventArgs e)
        {
            // Setting CanTrust to false makes Connect fail, so a key that does not match blocks
            // every operation.
            e.CanTrust = CheckHostKey(e.FingerPrint);
        }

        private static ConnectionInfo connectionInfo()
        {
            if (!string.IsNullOrEmpty(proxyHost))
            {
                // The proxy type is always HTTP when proxyHost is set, and the proxy user and
                // password may stay null.
                return new ConnectionInfo(host, port, user, ProxyTypes.Http, proxyHost, proxyPort, proxyUsername, proxyPassword, new PasswordAuthenticationMethod(user, password));
            }
            return new ConnectionInfo(host, port, user, new PasswordAuthenticationMethod(user, password));
        }
    }
}
