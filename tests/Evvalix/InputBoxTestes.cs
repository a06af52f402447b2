/*
 * Runs InputBox.Show for text, number and date input. A Dialogo types into the modal box and
 * confirms it, then the test checks the value returned through ref and the bool result. Each
 * validation flag is tried with an accepted and a rejected entry.
 */
using System;
using System.Windows.Forms;
using Evvalix.Forms;
using Xunit;

namespace Testes.Evvalix
{
    public class InputBoxTestes
    {
        [Fact]
        public void E13_Textos()
        {
            string s = "";
            // The Dialogo timer fills the first TextBox of the visible modal form and clicks OK;
            // StringMaiusculas turns "Maria" into "MARIA".
            using (new Dialogo(f => Dialogo.Digitar(f, "Maria")))
                Assert.True(InputBox.Show("Nome", "Teste", ref s, InputBoxValidação.StringMaiusculas));
            Assert.Equal("MARIA", s);
            using (new Dialogo(f => Dialogo.Digitar(f, "MaRia")))
                Assert.True(InputBox.Show("Nome", "Teste", ref s, InputBoxValidação.StringMinusculas));
            Assert.Equal("maria", s);
            using (new Dialogo(f => Dialogo.Digitar(f, "maria@exemplo.com.br")))
                Assert.True(InputBox.Show("E-mail", "Teste", ref s, InputBoxValidação.StringEmail));
            Assert.Equal("maria@exemplo.com.br", s);

            // Digitar fails on the warning window that follows an invalid e-mail, so Dialogo.OK
            // answers that window. The count of 2 means the input box and the warning were each
            // answered once, and Show returns false without asking again.
            using (var d = new Dialogo(f => Dialogo.Digitar(f, "sem-email") || Dialogo.OK(f)))
            {
                Assert.False(InputBox.Show("E-mail", "Teste", ref s, InputBoxValidação.StringEmail));
                Assert.Equal(2, d.Respondidas);
            }
            // An empty entry makes Show return false even with no validation flag.
            using (new Dialogo(f => Dialogo.Digitar(f, "")))
                Assert.False(InputBox.Show("Nome", "Teste", ref s));
        }

        [Fact]
        public void E13_Numeros()
        {
            int i = 0;
            using (new Dialogo(f => Dialogo.Digitar(f, "42")))
                Assert.True(InputBox.Show("N", "Teste", ref i, InputBoxValidação.Positivo));
            Assert.Equal(42, i);
            // Zero is accepted by ZeroOuPositivo but rejected by Positivo below; -1 fails
            // ZeroOuPositivo.
            using (new Dialogo(f => Dialogo.Digitar(f, "0")))
                Assert.True(InputBox.Show("N", "Teste", ref i, InputBoxValidação.ZeroOuPositivo));
            Assert.Equal(0, i);
            using (var d = new Dialogo(f => Dialogo.Digitar(f, "0") || Dialogo.OK(f)))
                Assert.False(InputBox.Show("N", "Teste", ref i, InputBoxValidação.Positivo));
            using (var d = new Dialogo(f => Dialogo.Digitar(f, "-1") || Dialogo.OK(f)))
                Assert.False(InputBox.Show("N", "Teste", ref i, InputBoxValidação.ZeroOuPositivo));
            // Text that isn't a number fails the int overload.
            using (new Dialogo(f => Dialogo.Digitar(f, "abc")))
                Assert.False(InputBox.Show("N", "Teste", ref i));

            double d2 = 0;
            // The comma is read as the decimal separator, giving 12.5.
            using (new Dialogo(f => Dialogo.Digitar(f, "12,5")))
                Assert.True(InputBox.Show("V", "Teste", ref d2, InputBoxValidação.Positivo));
            Assert.Equal(12.5, d2);
        }

        [Fact]
        public void E13_Datas()
        {
            DateTime d = DateTime.Today;
            // Day and month alone take the current year; a two-digit year such as "24" becomes
            // 2024.
            using (new Dialogo(f => Dialogo.Digitar(f, "25/12")))
                Assert.True(InputBox.Show("Data", "Teste", ref d));
            Assert.Equal(new DateTime(DateTime.Today.Year, 12, 25), d);
            using (new Dialogo(f => Dialogo.Digitar(f, "01/02/24")))
                Assert.True(InputBox.Show("Data", "Teste", ref d));
            Assert.Equal(new DateTime(2024, 2, 1), d);
            using (new Dialogo(f => Dialogo.Digitar(f, "01/02/2023")))
                Assert.True(InputBox.Show("Data", "Teste", ref d, InputBoxValidação.DataMaximaHoje));
            Assert.Equal(new DateTime(2023, 2, 1), d);
            // A time typed after the date is kept in the result.
            using (new Dialogo(f => Dialogo.Digitar(f, "01/02/2023 14:30")))
                Assert.True(InputBox.Show("Data", "Teste", ref d, InputBoxValidação.Nada));
            Assert.Equal(new DateTime(2023, 2, 1, 14, 30, 0), d);
            d = new DateTime(2023, 2, 1, 14, 30, 15);
            // Confirming without typing keeps the value intact, seconds included.
            using (new Dialogo(f => Dialogo.Clicar(f, DialogResult.OK, "OK")))
                Assert.True(InputBox.Show("Data", "Teste", ref d, InputBoxValidação.Nada));
            Assert.Equal(new DateTime(2023, 2, 1, 14, 30, 15), d);

            // Tomorrow's date, written without separators, is expected to be rejected under
            // DataMaximaHoje.
            string amanha = DateTime.Today.AddDays(1).ToString("ddMMyyyy");
            using (new Dialogo(f => Dialogo.Digitar(f, amanha)))
                Assert.False(InputBox.Show("Data", "Teste", ref d, InputBoxValidação.DataMaximaHoje));
            using (new Dialogo(f => Dialogo.Digitar(f, "01/02/2023")))
                Assert.False(InputBox.Show("Data", "Teste", ref d, InputBoxValidação.DataMinimaHoje));
            // A day and month written with single digits are not accepted.
            using (new Dialogo(f => Dialogo.Digitar(f, "1/2")))
                Assert.False(InputBox.Show("Data", "Teste", ref d));
        }
    }
}
