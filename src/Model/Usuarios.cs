/*
 * Looks up one row of TB_USU_USUARIO by user code and copies its code and name into a new
 * UsuariosViewModel. It queries through the connection inherited from DB and returns the view
 * model whether or not a row was found.
 */
using System.Linq;
using System.Text;
using ZenmeZa.ViewModel;

namespace ZenmeZa.Model
{
    class Usuarios : DB
    {
        public Usuarios() { }
        public Usuarios(string usuario, string senha) : base(usuario, senha) { }
      
        public UsuariosViewModel GetUsuario(string usuario)
        {
            UsuariosViewModel dadosUsuario = new UsuariosViewModel();
            // The connection is disposed when this block ends, so a second call on the same
            // instance gets a new one from DB.
            using (conexao)
            {
                StringBuilder strGetUsuarioSql = new StringBuilder();
                strGetUsuarioSql.Append("SELECT * FROM TB_USU_USUARIO WHERE USU_CODIGO = @USU_CODIGO ");
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(strGetUsuarioSql.ToString(), conexao);
                // string.Format turns a null usuario into an empty string, so the query still runs
                // and simply matches on "".
                cmd.Parameters.Add("@USU_CODIGO", System.Data.SqlDbType.VarChar).Value = string.Format("{0}", usuario);
                conexao.Open();
                System.Data.SqlClient.SqlDataReader dataReader = cmd.ExecuteReader();
                if (dataReader.HasRows)
                {
                    // If several rows share the code, each read overwrites the fields, so the last
                    // row returned wins.
                    while (dataReader.Read())
                    {
                        dadosUsuario.USU_CODIGO = dataReader["USU_CODIGO"].ToString();
                        dadosUsuario.USU_NOME = dataReader["USU_NOME"].ToString();
                    }
                }
            }

            // When no row matched, the caller gets the view model as it was constructed rather
            // than null.
            return dadosUsuario;
        }
    }
}
