/*
 * Looks up an access key row for a company, user and key value, and sets that key's status flag to
 * 1. Both methods bind the same three values, and each opens conexao inside a using block that
 * disposes it when done.
 */
using System;
using ZenmeZa.ViewModel;
using System.Data.SqlClient;
using System.Text;

namespace ZenmeZa.Model
{
    internal class ChaveAcessoUsuario : DB
    {
        public ChaveAcessoUsuario() : base()
        {
        }

        public ChaveAcessoUsuario(string usuario, string senha) : base(usuario, senha)
        {
        }

        /// <summary>
        /// Reads the VW_USU01_USUARIO_CHAVES view with no TOP, so if several rows match, the last
        /// one read fills the result; with none, an empty ChaveAcessoUsuarioViewModel is returned.
        /// </summary>
        public ChaveAcessoUsuarioViewModel GetChave(string cnpj, string usuario, string chave)
        {
            ChaveAcessoUsuarioViewModel chaveAcesso = new ChaveAcessoUsuarioViewModel();

            using (conexao)
            {
                StringBuilder strSql = new StringBuilder();

                strSql.Append("SELECT * FROM VW_USU01_USUARIO_CHAVES WHERE EMP_CNPJ = @EMP_CNPJ AND USU_CODIGO = @USU_CODIGO AND USU01_CHAVE = @USU01_CHAVE ");

                SqlCommand cmd = new SqlCommand(strSql.ToString(), conexao);

                //Parâmetros
                cmd.Parameters.Add("@EMP_CNPJ", System.Data.SqlDbType.VarChar).Value
                    = $"{cnpj}";
                cmd.Parameters.Add("@USU_CODIGO", System.Data.SqlDbType.VarChar).Value
                    = $"{usuario}";
                cmd.Parameters.Add("@USU01_CHAVE", System.Data.SqlDbType.VarChar).Value
                    = $"{chave}";

                conexao.Open();

                SqlDataReader reader = cmd.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        chaveAcesso.EMP_CNPJ = reader["EMP_CNPJ"].ToString();
                        chaveAcesso.USU_CODIGO = reader["USU_CODIGO"].ToString();
                        // USU01_CHAVE is bound as VarChar above but parsed as int here, so
                        // non-numeric text would make int.Parse throw FormatException. The
                        // DateTime and bool casts below throw on NULL columns.
                        chaveAcesso.USU01_CHAVE = int.Parse(reader["USU01_CHAVE"].ToString());
                        chaveAcesso.USU01_DATA = (DateTime)reader["USU01_DATA"];
                        chaveAcesso.USU01_STATUS = (bool)reader["USU01_STATUS"];
                        chaveAcesso.USU01_VALIDO = reader["USU01_VALIDO"].ToString();
                    }
                }
            }

            return chaveAcesso;
        }

        /// <summary>
        /// Writes USU01_STATUS = 1 in the base table TB_USU01_USUARIO_CHAVES, a column GetChave
        /// reads as a bool. A row already at 1 is rewritten unchanged, and no matching row is a
        /// silent no-op.
        /// </summary>
        public void AlterarStatus(string cnpj, string usuario, string chave)
        {
            using (conexao)
            {
                StringBuilder strSql = new StringBuilder();

                strSql.Append("UPDATE TB_USU01_USUARIO_CHAVES ");
                strSql.Append("SET USU01_STATUS = 1 ");
                strSql.Append("WHERE EMP_CNPJ = @EMP_CNPJ AND USU_CODIGO = @USU_CODIGO AND USU01_CHAVE = @USU01_CHAVE ");

                SqlCommand cmd = new SqlCommand(strSql.ToString(), conexao);

                //Parâmetros
                cmd.Parameters.Add("@EMP_CNPJ", System.Data.SqlDbType.VarChar).Value
                    = $"{cnpj}";
                cmd.Parameters.Add("@USU_CODIGO", System.Data.SqlDbType.VarChar).Value
                    = $"{usuario}";
                cmd.Parameters.Add("@USU01_CHAVE", System.Data.SqlDbType.VarChar).Value
                    = $"{chave}";

                conexao.Open();

                cmd.ExecuteNonQuery();
            }
        }
    }
}
