/*
 * Shows a modeless wait window with a caption and a progress bar as soon as it is constructed. It
 * lets a caller that keeps the UI thread busy, or that works on another thread, update the text
 * and progress. Every update goes through Executa, which moves the work to the window's thread and
 * skips disposed windows, then Atualiza repaints and pumps messages. The static Close disposes the
 * window and clears the caller's variable.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Evvalix
{
    /// <summary>
    /// Janela não modal de aguarde/progresso, mostrada enquanto o chamador trabalha
    /// </summary>
    public class WWindow : Form
    {
        public enum Tipo { Normal, Progresso, Loading, Janela }

        private readonly Label label;
        private readonly ProgressBar barra;

        /// <param name="maximo">Valor máximo da barra de progresso (-1: sem valor definido)</param>
        public WWindow(string titulo, Tipo tipo, IWin32Window dono = null, int maximo = -1)
        {
            Text = titulo;
            ClientSize = new Size(360, 70);
            FormBorderStyle = tipo == Tipo.Janela ? FormBorderStyle.FixedDialog : FormBorderStyle.FixedToolWindow;
            MaximizeBox = false;
            MinimizeBox = false;
            // With no control box the user cannot close the window; only Close(ref) ends it.
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            label = new Label { Text = titulo, Location = new Point(10, 8), Size = new Size(340, 20) };
            barra = new ProgressBar { Location = new Point(10, 36), Size = new Size(340, 22) };
            // The marquee style shows that there is no known total. Setting ProgressoMaximo or
            // calling SetProgresso switches to a continuous bar.
            if (tipo == Tipo.Loading || maximo < 1)
                barra.Style = ProgressBarStyle.Marquee;
            else
                barra.Maximum = maximo;
            Controls.Add(label);
            Controls.Add(barra);
            if (dono != null)
                Show(dono);
            else
                Show();
            Atualiza();
        }

        public string Texto
        {
            get => label.Text;
            set => Executa(() => { label.Text = value; Atualiza(); });
        }

        public int ProgressoMaximo
        {
            get => barra.Maximum;
            // The maximum is kept at 1 or more, so 0 or a negative value gives a maximum of 1.
            set => Executa(() => { barra.Style = ProgressBarStyle.Continuous; barra.Maximum = Math.Max(1, value); Atualiza(); });
        }

        public void SetProgresso(int valor, string texto)
        {
            Executa(() =>
            {
                barra.Style = ProgressBarStyle.Continuous;
                // Clamped to the bar's range: with a maximum of 100, 150 shows as 100 and -5 shows
                // as 0.
                barra.Value = Math.Max(barra.Minimum, Math.Min(barra.Maximum, valor));
                label.Text = texto;
                Atualiza();
            });
        }

        /// <summary>
        /// Fecha a janela (se houver) e anula a referência
        /// </summary>
        public static void Close(ref WWindow w)
        {
            WWindow j = w;
            if (j != null && !j.IsDisposed)
                j.Executa(() => { j.Close(); j.Dispose(); });
            // The caller's variable is cleared even when the window was already null or disposed.
            w = null;
        }

        private void Executa(Action a)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
                Invoke(a);
            else
                a();
        }

        private void Atualiza()
        {
            Refresh();
            // DoEvents lets the window paint while the caller keeps the UI thread busy. It also
            // handles any other input waiting in the queue.
            Application.DoEvents();
        }
    }
}
