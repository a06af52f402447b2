/*
 * Runs one sample chosen by the first argument, compared case-insensitively and defaulting to
 * evvalix. An unknown name prints the valid choices and exits with code 1; a sample that completes
 * exits with 0.
 */
using System;

namespace Exemplos
{
    /// <summary>
    /// Exemplo curto de cada biblioteca: Exemplos.exe [evvalix|telemetria|...]
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // UTF-8 without a byte order mark, so accented output such as "João" prints correctly
            // and no BOM comes first.
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            string parte = args.Length > 0 ? args[0].ToLowerInvariant() : "evvalix";
            switch (parte)
            {
                case "evvalix":
                    ExemploEvvalix.Executar();
                    break;
                case "telemetria":
                    ExemploTelemetria.Executar();
                    break;
                case "miviro":
                    ExemploMiviRo.Executar();
                    break;
                case "galtero":
                    ExemploGalteRo.Executar();
                    break;
                case "uploader":
                    ExemploUploader.Executar();
                    break;
                case "mitador":
                    ExemploMitaDor.Executar();
                    break;
                // Any other argument lands here and returns a nonzero exit code, so scripts can
                // detect the bad choice.
                default:
                    Console.WriteLine("Exemplos: evvalix | telemetria | miviro | galtero | uploader | mitador");
                    return 1;
            }
            return 0;
        }
    }
}
