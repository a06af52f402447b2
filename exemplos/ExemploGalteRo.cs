/*
 * Writes two sample files to a temp folder and packs them into backup.7z with SevenZip.Compactar.
 * It then extracts them into "extraido", prints each extracted file, and reports the outcome
 * through Telemetria.RegistraBackup.
 */
using Evvalix.Extensões;
using System;
using System.Collections.Generic;
using System.IO;
using GalteRo;

namespace Exemplos
{
    static class ExemploGalteRo
    {
        public static void Executar()
        {
            string pasta = Path.Combine(Path.GetTempPath(), "exemplo_galtero");
            string destino = Path.Combine(pasta, "extraido");
            Directory.CreateDirectory(pasta);
            var arquivos = new List<string> { Path.Combine(pasta, "clientes.dbf"), Path.Combine(pasta, "leiame.txt") };
            // The text uses "\n", which the print loop below replaces with " | " so each file
            // shows on one line.
            File.WriteAllText(arquivos[0], "1;Maria\n2;João");
            File.WriteAllText(arquivos[1], "Backup de exemplo " + DateTime.Now);
            string arquivo7z = Path.Combine(pasta, "backup.7z");
            // File.Delete does nothing when the file is absent, so reruns start without the
            // earlier backup.7z.
            File.Delete(arquivo7z);

            bool ok = SevenZip.Compactar(arquivo7z, arquivos, false, out string msg, out Retorno7Zip r);
            Console.WriteLine("Compactar: " + ok + " " + msg + " (" + r.Description() + ") -> " + arquivo7z);
            ok = SevenZip.Extrair(arquivo7z, destino, out msg, false, out r);
            Console.WriteLine("Extrair: " + ok + " " + msg);
            foreach (string a in Directory.GetFiles(destino))
                Console.WriteLine("  " + a + ": " + File.ReadAllText(a).Replace("\n", " | "));

            // The extraction's ok and msg are the values passed here, not the compression's.
            bool registrado = Telemetria.RegistraBackup("EXEMPLO", "Loja Exemplo", ok, msg, arquivo7z, false, false);
            Console.WriteLine("Telemetria.RegistraBackup: " + registrado);
        }
    }
}
