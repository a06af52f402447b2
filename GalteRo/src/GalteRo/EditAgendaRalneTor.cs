/*
 * Shows a modal dialog with one check box per weekday, filled from an AgendaRalneTor. The boxes
 * are copied back into it only when the user confirms with OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GalteRo
{
    /// <summary>
    /// Edição dos dias da semana da agenda do RalneTor
    /// </summary>
    public class EditAgendaRalneTor : Form
    {
        private readonly CheckBox[] dias;

        /// <summary>
        /// The constructor is private, so these forms are created only through Editar.
        /// </summary>
        private EditAgendaRalneTor(AgendaRalneTor a)
        {
            Text = "Agenda RalneTor";
            ClientSize = new Size(220, 230);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            // nomes, marcados and the assignments in Editar share one index order, 0 for Domingo
            // through 6 for Sabado. Changing one list alone assigns values to the wrong days.
            string[] nomes = { "Domingo", "Segunda", "Terça", "Quarta", "Quinta", "Sexta", "Sábado" };
            bool[] marcados = { a.Domingo, a.Segunda, a.Terca, a.Quarta, a.Quinta, a.Sexta, a.Sabado };
            dias = new CheckBox[7];
            for (int i = 0; i < 7; i++)
            {
                // Rows are 24 pixels apart, so the seventh box sits at y 154, above the buttons at
                // y 195.
                dias[i] = new CheckBox { Text = nomes[i], Checked = marcados[i], Location = new Point(12, 10 + i * 24), AutoSize = true };
                Controls.Add(dias[i]);
            }
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(12, 195) };
            var cancela = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(110, 195) };
            Controls.Add(ok);
            Controls.Add(cancela);
            AcceptButton = ok;
            CancelButton = cancela;
        }

        public static bool Editar(ref AgendaRalneTor a)
        {
            using (var f = new EditAgendaRalneTor(a))
            {
                // Cancel or closing the window returns false and leaves a unchanged.
                if (f.ShowDialog() != DialogResult.OK)
                    return false;
                a.Domingo = f.dias[0].Checked;
                a.Segunda = f.dias[1].Checked;
                a.Terca = f.dias[2].Checked;
                a.Quarta = f.dias[3].Checked;
                a.Quinta = f.dias[4].Checked;
                a.Sexta = f.dias[5].Checked;
                a.Sabado = f.dias[6].Checked;
                return true;
            }
        }
    }
}
