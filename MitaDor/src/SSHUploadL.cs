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
        private static byte[] expectedFingerPrint = new byte[16];

        private static readonly string host;

        private static readonly string password;

        private static readonly int port;

        private static readonly string user;

        public static string Home = "/Backup/MiviTorUploads";

        public static string LastMessage { get; private set; }

        public static string proxyHost = null;

        public static string proxyPassword = null;

        public static int proxyPort = 8080;

        public static string proxyUsername = null;

        private static void Chave(string chave)
        {
            if (chave.Contains(","))
            {
                string[] array = chave.Split(',');
                for (int i = 0; i < array.Length; i++)
                {
                    expectedFingerPrint[i] = byte.Parse(array[i]);
                }
            }
        }

        static SSHUploadL()
        {
            bool flag = Directory.Exists("B:\\Projetos_C#");
            host = (flag ? "192.168.25.31" : "backup-server.example");
            port = (flag ? 2221 : 2221);
            user = "backupuser";
            password = "<PASSWORD>";
            LastMessage = "";
        }

        public static string Keys(byte[] fingerprint)
        {
            string text = "";
            for (int i = 0; i < fingerprint.Length; i++)
            {
                text = text + fingerprint[i].ToString("X2") + " ";
            }
            return text;
        }

        public static bool Upload(string arquivoOrigem, string pastaUsuario, bool GUI, string chave)
        {
            Log.Add("Função upload.");
            Chave(chave);
            pastaUsuario = Home + "/" + pastaUsuario;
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
                    client.KeepAliveInterval = new TimeSpan(0, 1, 0);
                    Log.Add("SftpCliente conectando");
                    client.Connect();
                    Log.Add("SftpCliente conectado");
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
            string text = Home + "/" + pastausuario;
            string path = Home + "/" + pastausuario + "/" + arquivo;
            bool flag = false;
            SshCommand sshCommand = null;
            using (SshClient client = new SshClient(connectionInfo()))
            {
                client.HostKeyReceived += Client_HostKeyReceived;
                try
                {
                    client.KeepAliveInterval = new TimeSpan(0, 1, 0);
                    client.Connect();
                    if (!CheckFolder(text, ""))
                    {
                        Log.Add("pasta não existe " + text);
                        if (ExecutaComando(client, out var retorno, "cd /") != 0)
                        {
                            Log.Add("Comando executado:net use V: /d Retorno:" + retorno);
                        }
                        int num = ExecutaComando(client, out retorno, "cd /");
                        if (num != 0)
                        {
                            return false;
                        }
                        num = ExecutaComando(client, out retorno, "cd /volume4");
                        if (num != 0)
                        {
                            num = ExecutaComando(client, out retorno, "mkdir v:\\MiviTorUploads");
                            if (num != 0)
                            {
                                Log.Add("Não foi possivel criar diretório v:\\MiviTorUploads Retorno:" + retorno);
                                return false;
                            }
                        }
                        num = ExecutaComando(client, out retorno, "cd /volume4/Backup");
                        if (num != 0)
                        {
                            num = ExecutaComando(client, out retorno, "mkdir v:\\MiviTorUploads\\" + Aspas(pastausuario));
                            if (num != 0)
                            {
                                Log.Add("Não foi possivel criar diretório v:\\MiviTorUploads\\" + pastausuario + " Retorno:" + retorno);
                            }
                            return false;
                        }
                    }
                    string text2 = "md5sum " + Aspas(path);
                    Log.Add("vai executar comando " + text2);
                    sshCommand = client.CreateCommand("find " + Aspas(path));
                    sshCommand.Execute();
                    if (sshCommand.ExitStatus != 0)
                    {
                        Log.Add("4Comando para verificar se existe arquivo(Arquivo inexistente)");
                        return false;
                    }
                    Log.Add("vai executar comando 2 " + sshCommand.CommandText);
                    sshCommand = client.CreateCommand(text2);
                    string text3 = sshCommand.Execute();
                    if (sshCommand.ExitStatus == 0)
                    {
                        Log.Add("coamando executado ==0");
                        try
                        {
                            string value = text3.Split('/')[0].Trim();
                            flag = md5.Equals(value);
                            Log.Add($"MD5 dos arquivos iguais {flag}");
                        }
                        catch
                        {
                            Log.Add($"5ERRO: Comando executado {sshCommand}, retorno {text3}");
                            return false;
                        }
                    }
                    return flag;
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
            return "'" + (valor ?? "").Replace("'", "'\\''") + "'";
        }

        private static int ExecutaComando(SshClient client, out string retorno, string comando)
        {
            SshCommand sshCommand = client.CreateCommand(comando);
            retorno = sshCommand.Execute();
            return sshCommand.ExitStatus;
        }

        private static bool CheckHostKey(byte[] FingerPrint)
        {
            if (FingerPrint.Length != expectedFingerPrint.Length)
            {
                return false;
            }
            for (int i = 0; i < FingerPrint.Length; i++)
            {
                expectedFingerPrint[i].ToString();
                if (expectedFingerPrint[i] != FingerPrint[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static void Client_HostKeyReceived(object sender, HostKeyEventArgs e)
        {
            e.CanTrust = CheckHostKey(e.FingerPrint);
        }

        private static ConnectionInfo connectionInfo()
        {
            if (!string.IsNullOrEmpty(proxyHost))
            {
                return new ConnectionInfo(host, port, user, ProxyTypes.Http, proxyHost, proxyPort, proxyUsername, proxyPassword, new PasswordAuthenticationMethod(user, password));
            }
            return new ConnectionInfo(host, port, user, new PasswordAuthenticationMethod(user, password));
        }
    }
}
