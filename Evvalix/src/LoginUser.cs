using System.Data.SQLite;

namespace Evvalix
{
    /// <summary>
    /// Dados de um usuário do sistema
    /// </summary>
    public struct LoginUser
    {
        public int Id;
        public string MD5Senha;
        public string Nome;
        public string Senha;

        public override string ToString() => Nome ?? "Usuário #" + Id.ToString();
    }
}
