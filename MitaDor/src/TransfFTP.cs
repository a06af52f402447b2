/*
 * Uploads one local file to an FTP server over SSL while a small borderless window shows a
 * progress bar. All of the work happens inside the constructor. It stores the settings, builds the
 * controls, moves the window to the lower right of the screen and then runs the upload on the
 * calling thread. The file is sent in 2048-byte chunks, and the bar advances after each chunk. The
 * result or the FTP error is logged, and the window always closes at the end.
 */
using System;
using System.Windows.Forms;
using Evvalix;
using System.IO;
using System.Net;
using System.Drawing;

namespace MitaDor
{
    public class TransfFTP : Form
    {
        string arquiUpload;
        string host;
        string pastadestino;
        string usuario;
        string senha;
        string cliente;
        string usuProxy;
        string SenhaProxy;
        string ipProxy;
        int portaProxy;

        private System.ComponentModel.IContainer components = null;
        private ProgressBar progressBar1;
        private Label label1;

        /// <summary>
        /// The proxy settings are optional and default to empty values. The constructor does not
        /// return until the upload has finished or failed.
        /// </summary>
        public TransfFTP( string _arquiUpload, string _host, string _usuario, string _senha, string _pastadestino, string _cliente, string _usuProxy = "", string _senhaProxy = "", string _ipProxy = "", int _portaProxy = 0)
        {
            arquiUpload = _arquiUpload;
            host = _host;
            pastadestino = _pastadestino;
            usuario = _usuario;
            senha = _senha;
            cliente = _cliente;
            usuProxy = _usuProxy;
            SenhaProxy = _senhaProxy;
            ipProxy = _ipProxy;
            portaProxy = _portaProxy;

            InitializeComponent();

            reposiciona();
            EnviarArquivo();
        }

        void reposiciona()
        {
            var bottom = Screen.PrimaryScreen.WorkingArea.Bottom - Height;
            var right = Screen.PrimaryScreen.WorkingArea.Right - Width;

            // Places the window 5 pixels in from the bottom-right corner of the primary screen's
            // working area, which leaves out the taskbar.
            this.Location = new Point(right - 5, bottom - 5);
            this.StartPosition = FormStartPosition.CenterParent;
        }


        /// <summary>
        /// Returns false if the file is missing, without ever showing the window, or if a
        /// WebException occurs. Returns true after the whole file has been written.
        /// </summary>
        public bool EnviarArquivo()
        {
            int bytes;

            if (!File.Exists(arquiUpload))
            {
                Log.Add("Arquivo para upload não encontrado. arquivo " + arquiUpload);
                return false;
            }

            this.Show();
            // The loop below runs on this same thread, so the window is painted now, before the
            // loop leaves no time for normal painting.
            this.Refresh();

            var filInfo = new FileInfo(arquiUpload);
            var url = "ftp://" + host + "/" + pastadestino + "/" + filInfo.Name;

            var request = (FtpWebRequest)WebRequest.Create(new Uri(url));
            try
            {
                request.Method = WebRequestMethods.Ftp.UploadFile;
                request.UseBinary = true;
                request.ContentLength = filInfo.Length;
                request.Credentials = new NetworkCredential(usuario, senha);
                request.EnableSsl = true;


                // A proxy is set only when a proxy user name is given. Otherwise the request keeps
                // its default proxy setting.
                if (!string.IsNullOrEmpty(usuProxy))
                {
                    WebProxy proxy = new WebProxy(ipProxy, portaProxy);
                    proxy.Credentials = new NetworkCredential(usuProxy, SenhaProxy);
                    request.Proxy = proxy;
                }

                using (FileStream fs = filInfo.OpenRead())
                {
                    var buffer = new byte[2048];
                    var size = 0;
                    bytes = 0;
                    using (var stream = request.GetRequestStream())
                    {
                        progressBar1.Maximum = (int)filInfo.Length;
                        // The loop ends once the bytes read reach the file length. For example, a
                        // 5000-byte file is read as 2048, 2048 and 904 bytes.
                        while (size < filInfo.Length)
                        {
                            bytes = fs.Read(buffer, 0, buffer.Length);
                            stream.Write(buffer, 0, bytes);
                            size += bytes;
                            // Invoke runs the update on the window's thread and waits for it to
                            // finish. The empty catch drops any update that would push Value past
                            // the bar's range.
                            progressBar1.Invoke(new MethodInvoker(delegate
                            {
                                try
                                {
                                    progressBar1.Value += bytes;
                                }
                                catch
                                {

                                }
                            }));
                        }
                        stream.Close();

                    }
                    Log.Add("Upload finalizado com sucesso!, arquivo remoto: " + url);
                }
            }
            catch (WebException wex)
            {
                // Response is an FtpWebResponse only when the server answered. Otherwise the
                // logged status is empty.
                var resp = wex.Response as FtpWebResponse;
                var status = resp != null ? resp.StatusDescription : "";
                Log.Add("Erro:" + wex.Message + ", status: " + status, "-erro");
                return false;
            }
            finally
            {
                // Runs after success and after a WebException, so the window is closed in both
                // cases.
                this.Close();
            }

            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.progressBar1 = new ProgressBar();
            this.label1 = new Label();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.progressBar1.BackColor = Color.Blue;
            this.progressBar1.Location = new Point(0, 65);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(358, 32);
            this.progressBar1.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = Color.Blue;
            this.label1.Location = new Point(16, 6);
            this.label1.Name = "label1";
            this.label1.Size = new Size(331, 40);
            this.label1.TabIndex = 1;
            this.label1.Text = "Transferência de arquivo em andamento\r\nAguarde";
            this.label1.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // TransfFTP
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(128, 255, 128);
            this.ClientSize = new Size(359, 100);
            this.ControlBox = false;
            this.Controls.Add(this.label1);
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "TransfFTP";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "TransfFTP";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
