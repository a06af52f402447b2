/*
 * Stand-in for the Windows service program MiviTorSvc.exe (service MiviTorSrv) embedded in
 * GalteRo's resources; that program is not part of these sources. It does nothing when run: it
 * gives ControleServico an executable with a file version (set in MiviTorSvc.csproj) to compare,
 * write and copy.
 */
namespace MiviTorSvc
{
    static class Program
    {
        static void Main()
        {
        }
    }
}
