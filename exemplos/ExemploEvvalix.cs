/*
 * Defines a sample entity marked with the Evvalix MDElemento and MDField attributes. It then takes
 * it through GSController: fetch or create by ERP code, store with Put, reread by Id, search by
 * text, and finally format the document number with the string extensions.
 */
using System;
using System.Collections.Generic;
using Evvalix;
using Evvalix.Extensões;

namespace Exemplos
{
    [MDElemento("CLIENTE_EXEMPLO")]
    public class ClienteExemplo : GSElemento
    {
        [MDField(MDTipo.Text, CodigoERP = true)]
        public string Documento { get; set; }

        [MDField(MDTipo.Text, DescricaoConsulta = true, TipoConsulta = MDCampoConsulta.Contem)]
        public string Nome { get; set; }
    }

    static class ExemploEvvalix
    {
        public static void Executar()
        {
            Console.WriteLine("Banco: " + System.IO.Path.Combine(Base.AppPath, "db.sqlite"));
            ClienteExemplo c = null;
            // c starts null and is used right after this call, so the example relies on
            // GetFromCodigo filling it.
            GSController<ClienteExemplo>.GetFromCodigo(ref c, "529.982.247-25"); // o código ERP é único: grava de novo o mesmo cliente
            c.Documento = "529.982.247-25";
            c.Nome = "Maria da Silva " + DateTime.Now.ToString("HHmmss");
            // Put reports failure by returning false; the reason is then read from SQLMensagem.
            if (!GSController<ClienteExemplo>.Put(c))
            {
                Console.WriteLine("Put falhou: " + GSController<ClienteExemplo>.SQLMensagem);
                return;
            }
            Console.WriteLine("Gravado: Id " + c.Id + " " + c.Nome);

            ClienteExemplo lido = null;
            GSController<ClienteExemplo>.Get(ref lido, c.Id);
            Console.WriteLine("Lido com Get: " + lido.Id + " " + lido.Nome + " " + lido.Documento);

            // "silva" is matched against the entity's lookup fields; Nome is the one marked
            // DescricaoConsulta with TipoConsulta Contem.
            GSController<ClienteExemplo>.GetToListConsulta(out List<ClienteExemplo> lista, "silva");
            Console.WriteLine("GetToListConsulta(\"silva\"): " + lista.Count + " registro(s)");
            foreach (var l in lista)
                Console.WriteLine("  " + l.Id + " " + l.Nome);

            Console.WriteLine("CPF " + lido.Documento + ": " + lido.Documento.Documento() + ", formatado " + lido.Documento.SomenteNumeros().Documento(true));
        }
    }
}
