/*
 * Uploads a local file through an SFTP client that the caller has already connected, while a
 * borderless progress bar shows how far it has got. The upload starts when the window loads and
 * runs on a thread-pool task. The progress callback is passed to the window's thread, then the
 * client is disconnected and the window closes with OK; a failed upload closes it without OK.
 */
using Renci.SshNet;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MitaDor
{
    public class UploadBKP : Form
    {
        SftpClient sftpClient;
        string PastaUsuario;
        string ArquivoOrigem;

        private System.ComponentModel.IContainer components = null;
        private ProgressBar progressBar1;

        public UploadBKP(SftpClient _sftpClient, string pastausuario, string arquivoorigem)
        {
            InitializeComponent();

            sftpClient = _sftpClient;
            PastaUsuario = pastausuario;
            ArquivoOrigem = arquivoorigem;
        }

        /// <summary>
        /// Can be called from any thread. A call from another thread is re-sent with Invoke, which
        /// waits until the bar has been set.
        /// </summary>
        public void UpdateProgres(int _value)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<int>(UpdateProgres), new object[] { _value });
                return;
            }

            this.progressBar1.Value = _value;
        }

        private async void UploadBKP_Load(object sender, EventArgs e)
        {
            try
            {
                await Upload();
            }
            catch (Exception)
            {
                // Falha no envio: a janela fecha sem OK e o chamador desconecta o cliente
                this.Close();
            }
        }

        async Task Upload()
        {
            await Task.Run(() =>
            {
                using (var fileStream = new FileStream(ArquivoOrigem, FileMode.Open, FileAccess.Read))
                {
                    var max = fileStream.Length;
                    sftpClient.UploadFile(fileStream, PastaUsuario + "/" +Path.GetFileName(ArquivoOrigem), (bytesUploaded) =>
                    {
                        // For example, 1,000,000 of 4,000,000 bytes gives 25. This fits the bar's
                        // default range of 0 to 100.
                        var percent = (int)((double)bytesUploaded / max * 100);

                        this.BeginInvoke(new Action(() => { UpdateProgres(percent); }));

                        Console.Error.WriteLine(string.Format("Copiando {0}", percent));
                    });
                    // The caller's client is left disconnected after this upload.
                    sftpClient.Disconnect();
                }

                return true;
            });

            // After the await, this line runs back on the window's thread.
            this.DialogResult = DialogResult.OK;
            this.Close();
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
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.progressBar1.Location = new System.Drawing.Point(-1, -1);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(377, 44);
            this.progressBar1.TabIndex = 0;
            // 
            // UploadBKP
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(377, 43);
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "UploadBKP";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "UploadBKP";
            this.Load += new EventHandler(this.UploadBKP_Load);
            this.ResumeLayout(false);
        }
    }
}
