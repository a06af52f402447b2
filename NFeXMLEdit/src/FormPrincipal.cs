/*
 * Main window of the editor. It opens the XML given on the command line, or asks for one when the
 * form loads and closes if the user cancels. Abrir loads the document, wraps each det in a Det
 * bound to the grid, and grid edits flow into that same XDocument through Det's setters. Salvar
 * has every Det write all its values and then saves over the opened file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace NFeXMLEdit
{
    /// <summary>
    /// Janela principal: mostra os itens (det) da NF-e e grava os valores editados no XML
    /// </summary>
    public class FormPrincipal : Form
    {
        static readonly XNamespace xn = "http://www.portalfiscal.inf.br/nfe";

        readonly DataGridView grid = new DataGridView { Dock = DockStyle.Fill, Name = "grid", AllowUserToAddRows = false, AllowUserToDeleteRows = false };
        readonly Button salvar = new Button { Dock = DockStyle.Bottom, Name = "salvar", Text = "Salvar" };
        string arquivo;
        XDocument documento;
        List<Det> itens = new List<Det>();

        public FormPrincipal(string arquivoXML = null)
        {
            Text = "NFeXMLEdit";
            Width = 1000;
            Height = 500;
            Controls.Add(grid);
            Controls.Add(salvar);
            salvar.Click += (s, e) => Salvar();
            // The file dialog waits for Load, so the window exists to own it and Close can end the
            // form.
            if (!string.IsNullOrEmpty(arquivoXML))
                Abrir(arquivoXML);
            else
                Load += (s, e) => { if (!Escolher()) Close(); };
        }

        /// <summary>
        /// Escolhe o XML na pasta da filial do Autocom, se houver
        /// </summary>
        bool Escolher()
        {
            using (var dialogo = new OpenFileDialog { Filter = "XML da NF-e (*.xml)|*.xml|Todos (*.*)|*.*" })
            {
                // When Autocom.DefaultBase returns true, the dialog starts in Autocom.PathFilial.
                if (Autocom.DefaultBase())
                    dialogo.InitialDirectory = Autocom.PathFilial;
                if (dialogo.ShowDialog(this) != DialogResult.OK)
                    return false;
                Abrir(dialogo.FileName);
                return true;
            }
        }

        void Abrir(string arquivoXML)
        {
            arquivo = arquivoXML;
            // PreserveWhitespace here and DisableFormatting in Salvar keep the file's original
            // layout when it is saved.
            documento = XDocument.Load(arquivo, LoadOptions.PreserveWhitespace);
            // Each Det holds references to elements of documento, so its writes change this
            // document. Descendants finds det at any depth.
            itens = documento.Descendants(xn + "det").Select(e => new Det(e)).ToList();
            // The grid makes a column for each public property of Det. Properties with private
            // setters show as read-only.
            grid.DataSource = new BindingList<Det>(itens);
            Text = "NFeXMLEdit - " + arquivo;
        }

        void Salvar()
        {
            if (documento == null) return;
            foreach (Det d in itens)
                d.UpdateElement();
            // The edited XML overwrites the file it was loaded from.
            documento.Save(arquivo, SaveOptions.DisableFormatting);
        }
    }
}
