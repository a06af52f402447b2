/*
 * Shows the given AlqIBPT entries in a list and lets the user pick one with OK or Cancel. The
 * first entry starts selected. IBPT returns the highlighted entry, or a new default AlqIBPT when
 * nothing is selected. When the form is shown with ShowDialog, each button closes it and sets its
 * DialogResult, and Enter or Escape press them through AcceptButton and CancelButton.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MiviRo
{
    /// <summary>
    /// Escolha de uma alíquota IBPT entre as equivalentes
    /// </summary>
    public class IBPTEscolher : Form
    {
        private readonly ListBox lista = new ListBox { Dock = DockStyle.Fill, Name = "lista" };

        public IBPTEscolher(List<AlqIBPT> aliquotas)
        {
            Text = "Escolha a alíquota IBPT";
            ClientSize = new Size(640, 260);
            StartPosition = FormStartPosition.CenterScreen;
            foreach (AlqIBPT a in aliquotas)
                lista.Items.Add(a);
            // An empty list leaves no selection, so IBPT returns a new default AlqIBPT.
            if (lista.Items.Count > 0)
                lista.SelectedIndex = 0;
            var botoes = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
            var cancela = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            // The panel flows right to left, so Cancelar, added first, sits at the right edge and
            // OK sits to its left.
            botoes.Controls.Add(cancela);
            botoes.Controls.Add(ok);
            // The Fill list must be added before the Bottom panel: WinForms docks the later-added
            // control first, and the list then fills the space that is left.
            Controls.Add(lista);
            Controls.Add(botoes);
            AcceptButton = ok;
            CancelButton = cancela;
        }

        /// <summary>
        /// Alíquota escolhida
        /// </summary>
        public AlqIBPT IBPT => lista.SelectedItem is AlqIBPT a ? a : new AlqIBPT();
    }
}
