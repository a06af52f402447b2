using System;
using System.Linq;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Testes
{
    /// <summary>
    /// Responde, pelo teste, a janelas modais: um Timer procura a janela em Application.OpenForms.
    /// </summary>
    public sealed class Dialogo : IDisposable
    {
        readonly Timer timer = new Timer { Interval = 200 };
        public int Respondidas;

        public Dialogo(Func<Form, bool> acao)
        {
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    if (f.Visible && f.Modal && acao(f))
                        Respondidas++;
            };
            timer.Start();
        }

        public void Dispose() => timer.Dispose();

        public static Control[] Todos(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Todos(x))).ToArray();

        /// <summary>Clica no botão cujo DialogResult ou texto é o pedido.</summary>
        public static bool Clicar(Form f, DialogResult r, params string[] textos)
        {
            var b = Todos(f).OfType<Button>().FirstOrDefault(x => x.DialogResult == r || textos.Contains(x.Text.Replace("&", "")));
            if (b == null) return false;
            b.PerformClick();
            return true;
        }

        /// <summary>Escreve o texto na caixa de texto e confirma.</summary>
        public static bool Digitar(Form f, string texto)
        {
            var t = Todos(f).OfType<TextBox>().FirstOrDefault();
            if (t == null) return false;
            t.Text = texto;
            return Clicar(f, DialogResult.OK, "OK");
        }

        /// <summary>true se uma janela do tipo T esteve aberta enquanto a ação rodava.</summary>
        public static bool Viu<T>(Action acao) where T : Form
        {
            bool viu = false;
            using (var t = new Timer { Interval = 1 })
            {
                t.Tick += (s, e) => viu |= Application.OpenForms.OfType<T>().Any();
                t.Start();
                System.Threading.Thread.Sleep(50); // o Tick já está vencido no primeiro DoEvents da janela
                acao();
            }
            return viu;
        }

        public static bool OK(Form f) => Clicar(f, DialogResult.OK, "OK", "Yes", "Sim");
    }
}
