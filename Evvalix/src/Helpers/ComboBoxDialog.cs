/*
 * Builds a modal fixed-size dialog with a label, a drop-down list and OK and Cancel buttons. It
 * returns the dialog result and hands back the chosen item through selecionado.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Evvalix.Helpers
{
    /// <summary>
    /// Diálogo de escolha de um item em uma lista
    /// </summary>
    public static class ComboBoxDialog
    {
        public static DialogResult Show(object[] itens, string texto, string titulo, out object selecionado, object padrao)
        {
            selecionado = null;
            // The using block disposes the form and its controls once ShowDialog returns, so only
            // the chosen item and the result leave the method.
            using (Form f = new Form { Text = titulo, ClientSize = new Size(300, 100), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen })
            {
                var label = new Label { Text = texto, Location = new Point(10, 8), Size = new Size(280, 20) };
                var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(10, 32), Size = new Size(280, 21) };
                combo.Items.AddRange(itens);
                // With DropDownList only listed items can be chosen. padrao is preselected only
                // when it is one of itens; otherwise nothing is selected, and OK can still return
                // a null selecionado.
                combo.SelectedItem = padrao;
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(134, 66) };
                var cancela = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(215, 66) };
                f.Controls.AddRange(new Control[] { label, combo, ok, cancela });
                // AcceptButton and CancelButton bind Enter and Esc to the two buttons, and each
                // button's DialogResult closes the dialog.
                f.AcceptButton = ok;
                f.CancelButton = cancela;
                DialogResult r = f.ShowDialog();
                if (r == DialogResult.OK)
                    selecionado = combo.SelectedItem;
                return r;
            }
        }
    }
}
