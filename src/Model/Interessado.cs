/*
 * Checks a party code against TB_PRI_PROCESSO_INTERESSADO, either for a given company and process
 * or for any process at all, and fetches a representative's CPF from another database. The two
 * checks count matching rows and turn any count above zero into true.
 */
using ZenmeZa.ViewModel;
using System.Data.SqlClient;
using System.Text;

namespace ZenmeZa.Model
{
    internal class Interessado : DB
    {
        public Interessado() : base()
        {
        }

        public Interessado(string usuario, string senha) : base(usuario, senha)
        {
        }

        /// <summary>
        /// True when at least one row links codigo to process processo of company cnpj; duplicate
        /// rows only raise the count, so they still give true.
        /// </summary>
        public bool ValidaInteressado(string cnpj, string processo, string codigo)
        {
            int nRetorno = 0;

            StringBuilder strSql = new StringBuilder();

            using (conexao)
            {
                strSql.Append("SELECT COUNT(*) AS NUMERO FROM TB_PRI_PROCESSO_INTERESSADO WHERE EMP_CNPJ = @EMP_CNPJ AND PRC_NUMERO = @PRC_NUMERO AND FOR_CODIGO = @FOR_CODIGO ");

                SqlCommand cmd = new SqlCommand(strSql.ToString(), conexao);

                //Parâmetros
                cmd.Parameters.Add("@EMP_CNPJ", System.Data.SqlDbType.VarChar).Value
                    = $"{cnpj}";
                cmd.Parameters.Add("@PRC_NUMERO", System.Data.SqlDbType.VarChar).Value
                    = $"{processo}";
                cmd.Parameters.Add("@FOR_CODIGO", System.Data.SqlDbType.VarChar).Value
                    = $"{codigo}";

                conexao.Open();

                // COUNT(*) yields an int, so this cast holds even when nothing matches, in which
                // case the value is 0.
                nRetorno = (int)cmd.ExecuteScalar();
            }

            if (nRetorno != 0)
            {
                return true;
            }
            else
            {                
                return false;
            }
        }

        /// <summary>
        /// Ignores company and process: true if codigo appears as an interested party in any
        /// process of any company.
        /// </summary>
        public bool ValidaInteressadoAcesso(string codigo)
        {
            int nRetorno = 0;

            StringBuilder strSql = new StringBuilder();

            using (conexao)
            {
                strSql.Append("SELECT COUNT(*) AS NUMERO FROM TB_PRI_PROCESSO_INTERESSADO WHERE FOR_CODIGO = @FOR_CODIGO ");

                SqlCommand cmd = new SqlCommand(strSql.ToString(), conexao);

                //Parâmetros
                cmd.Parameters.Add("@FOR_CODIGO", System.Data.SqlDbType.VarChar).Value
                    = $"{codigo}";

                conexao.Open();

                nRetorno = (int)cmd.ExecuteScalar();
            }

            if (nRetorno != 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The cnpj argument is matched against EMP_CODIGO in the SELVANOR_SAC database, only among
        /// representatives flagged to sign.
        /// </summary>
        public string GetCpfRepresentante(string cnpj)
        {
            // This initial value is replaced by the ExecuteScalar result below, so it never
            // reaches the caller.
            string cpf = "";

            StringBuilder strSql = new StringBuilder();

            using (conexao)
            {
                // The name SELVANOR_SAC..TB_EMR_EMPRESA_REPRESENTANTE reaches a table in another
                // database over the same connection, through that database's default schema.
                strSql.Append("SELECT TOP 1 EMR_CPF FROM SELVANOR_SAC..TB_EMR_EMPRESA_REPRESENTANTE WHERE EMP_CODIGO = @EMP_CODIGO AND EMR_ASSINATURA = 'S' ");

                SqlCommand cmd = new SqlCommand(strSql.ToString(), conexao);

                //Parâmetros
                cmd.Parameters.Add("@EMP_CODIGO", System.Data.SqlDbType.VarChar).Value
                    = $"{cnpj}";

                conexao.Open();

                // ExecuteScalar returns null when there is no row, so null comes back rather than
                // "". A NULL EMR_CPF arrives as DBNull and gives null too. TOP 1 has no
                // ORDER BY, so with several signers the one returned is not fixed.
                cpf = cmd.ExecuteScalar() as string;
            }

            return cpf;
        }
    }
}
