/*
 * Runs three MiviRo lookups in turn, a postal code (CEP) address, an IBPT rate for an NCM and
 * state, and NTP time, printing each result or that lookup's UltimoErro.
 */
using System;
using MiviRo;

namespace Exemplos
{
    static class ExemploMiviRo
    {
        public static void Executar()
        {
            // The CEP is printed with its leading zero restored: 1310100 with format 00000-000
            // becomes 01310-100.
            if (TimeCEP.Consulta("01310-100", out InfoCEP cep))
                Console.WriteLine("CEP " + cep.CEP.ToString("00000-000") + ": " + cep.Logradouro + ", " + cep.Bairro + ", " + cep.Cidade + "/" + cep.Estado + " (IBGE " + cep.IBGE + ")");
            else
                Console.WriteLine("CEP não encontrado: " + TimeCEP.UltimoErro);

            if (TimeIBPT.Consulta("22030000", "SP", out AlqIBPT ibpt))
                Console.WriteLine("IBPT: " + ibpt);
            else
                Console.WriteLine("NCM não encontrado: " + TimeIBPT.UltimoErro);

            Console.WriteLine("Hora NTP (127.0.0.1): " + NTPClient.GetNetworkTime("127.0.0.1").ToString("dd/MM/yyyy HH:mm:ss"));
        }
    }
}
