using System;

namespace Evvalix.Licenciamento
{
    /// <summary>
    /// Restrições de uso da licença (ao menos uma deve estar presente)
    /// </summary>
    [Flags]
    public enum RestriçõesLicença { Demonstracao = 1, Completa = 2, MultiUsuario = 4 }

    /// <summary>
    /// Dados de uma licença de uso
    /// </summary>
    public class Licença
    {
        public string Sistema;
        public RestriçõesLicença Restricoes;
        public string Cliente;
        public string Documento;
        public DateTime DataLimite;
        public string HashHardware;
    }
}
