/*
 * One TimeCEP lookup result: the code as an int plus six text fields.
 */
namespace MiviRo
{
    public struct InfoCEP
    {
        public int CEP;
        public string Logradouro;
        public string Complemento;
        public string Bairro;
        public string Cidade;
        public string Estado;
        public string IBGE;
    }
}
