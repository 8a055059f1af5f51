/*
 * Reads company data from SQL Server: one company's CNPJ and name, its logo bytes, the companies a
 * user or an interested party is linked to, and a per-company setting that decides whether a
 * certificate key is required. Every method binds its input as a VarChar parameter, opens conexao
 * inside a using block that disposes it on exit, and falls back to a default when no row comes
 * back: an empty view model, null, an empty list or true.
 */
using ZenmeZa.ViewModel;
using System.Data.SqlClient;
using System.Text;
using System.Collections.Generic;

namespace ZenmeZa.Model
{
    internal class Empresas : DB
    {
        public Empresas() : base()
        {
        }

        public Empresas(string usuario, string senha) : base(usuario, senha)
        {
        }

        /// <summary>
        /// No TOP here, so if several rows share the CNPJ the last one read wins; with none, the
        /// model's fields stay unassigned.
        /// </summary>
        public EmpresasViewModel GetEmpresa(string empresa)
        {
            EmpresasViewModel empresas = new EmpresasViewModel();

            using (conexao)
            {
                StringBuilder strSql = new StringBuilder();

                strSql.Append("SELECT EMP_CNPJ, EMP_NOME FROM TB_EMP_EMPRESA WHERE EMP_CNPJ = @EMP_CNPJ ");

                SqlCommand cmd = new SqlCommand(strSql.ToString(), conexao);

                //Parâmetros
                cmd.Parameters.Add("@EMP_CNPJ", System.Data.SqlDbType.VarChar).Value
                    = $"{empresa}";

                conexao.Open();

                SqlDataReader reader = cmd.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        empresas.EMP_CNPJ = reader["EMP_CNPJ"].ToString();
                        empresas.EMP_NOME = reader["EMP_NOME"].ToString();
                    }
                }
            }

            return empresas;
        }

        public byte[] GetLogoEmpresa(string empresa)
        {
            byte[] imgEmpresa = null;

            using (conexao)
            {
                StringBuilder strSql = new StringBuilder();

                // The stored procedure receives the literal 'L' as its second argument; if it
                // returns several rows, the last logo read is kept.
                strSql.Append("EXEC dbo.SP_EMP_LOGOMARCA @EMP_CNPJ, 'L' ");

                SqlCommand cmd = new SqlCommand(strSql.ToString(), conexao);

                //Parâmetros
                cmd.Parameters.Add("@EMP_CNPJ", System.Data.SqlDbType.VarChar).Value
                    = $"{empresa}";

                conexao.Open();

                SqlDataReader reader = cmd.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        // A NULL EMP_LOGOTIPO arrives as DBNull and gives null.
                        imgEmpresa = reader["EMP_LOGOTIPO"] as byte[];
                    }
                }
            }

            return imgEmpresa;
        }

        /// <summary>
        /// GROUP BY collapses the repeated policy rows a user may have for one company into a
        /// single entry, and ORDER BY sorts by abbreviated name; a user with no rows gets an empty
        /// list.
        /// </summary>
        public List<EmpresasViewModel> GetEmpresasPorUsuario(string usuario)
        {
            List<EmpresasViewModel> listaEmpresas = new List<EmpresasViewModel>();

            using (conexao)
            {
                StringBuilder strSql = new StringBuilder();

                strSql.Append("SELECT EMP_CNPJ, EMP_NOME, EMP_NOME_ABREV FROM VW_POE_POLITICA_EMPRESA ");
                strSql.Append("WHERE USU_CODIGO = @USU_CODIGO ");
                strSql.Append("GROUP BY EMP_CNPJ, EMP_NOME, EMP_NOME_ABREV ");
                strSql.Append("ORDER BY EMP_NOME_ABREV ");

                SqlCommand cmd = new SqlCommand(strSql.ToString(), conexao);

                //Parâmetros
                cmd.Parameters.Add("@USU_CODIGO", System.Data.SqlDbType.VarChar).Value
                    = $"{usuario}";

                conexao.Open();

                SqlDataReader reader = cmd.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        EmpresasViewModel empresas = new EmpresasViewModel();

                        empresas.EMP_CNPJ = reader["EMP_CNPJ"].ToString();
                        empresas.EMP_NOME = reader["EMP_NOME"].ToString();
                        empresas.EMP_NOME_ABREV = reader["EMP_NOME_ABREV"].ToString();

                        listaEmpresas.Add(empresas);
                    }
                }
            }

            return listaEmpresas;
        }

        /// <summary>
        /// Lists each company with at least one process naming interessado as an interested party.
        /// The inner join drops CNPJs without a TB_EMP_EMPRESA row, and GROUP BY leaves one entry
        /// per company even when the party appears in many processes.
        /// </summary>
        public List<EmpresasViewModel> GetEmpresasPorInteressado(string interessado)
        {
            List<EmpresasViewModel> listaEmpresas = new List<EmpresasViewModel>();

            using (conexao)
            {
                StringBuilder strSql = new StringBuilder();

                strSql.Append("SELECT PRI.EMP_CNPJ, EMP.EMP_NOME, EMP.EMP_NOME_ABREV ");
                strSql.Append("FROM TB_PRI_PROCESSO_INTERESSADO AS PRI  ");
                strSql.Append("INNER JOIN TB_EMP_EMPRESA AS EMP ON EMP.EMP_CNPJ = PRI.EMP_CNPJ ");
                strSql.Append("WHERE PRI.FOR_CODIGO = @FOR_CODIGO ");
                strSql.Append("GROUP BY PRI.EMP_CNPJ, EMP.EMP_NOME, EMP.EMP_NOME_ABREV ");
                strSql.Append("ORDER BY EMP.EMP_NOME_ABREV ");

                SqlCommand cmd = new SqlCommand(strSql.ToString(), conexao);

                //Parâmetros
                cmd.Parameters.Add("@FOR_CODIGO", System.Data.SqlDbType.VarChar).Value
                    = $"{interessado}";

                conexao.Open();

                SqlDataReader reader = cmd.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        EmpresasViewModel empresas = new EmpresasViewModel();

                        empresas.EMP_CNPJ = reader["EMP_CNPJ"].ToString();
                        empresas.EMP_NOME = reader["EMP_NOME"].ToString();
                        empresas.EMP_NOME_ABREV = reader["EMP_NOME_ABREV"].ToString();

                        listaEmpresas.Add(empresas);
                    }
                }
            }

            return listaEmpresas;
        }

        /// <summary>
        /// Starts at true, so a certificate key is required unless the configured value is exactly
        /// "N".
        /// </summary>
        public bool ExigirChaveCertificado(string empresa)
        {
            bool chaveAcesso = true;

            using (conexao)
            {
                StringBuilder strSql = new StringBuilder();

                // A SELECT with no FROM returns exactly one row, so the loop below runs once.
                strSql.Append("SELECT dbo.FN_CFE_VALOR(@EMP_CNPJ, 'PRC-CHAVE-CERT') AS RESULTADO ");

                SqlCommand cmd = new SqlCommand(strSql.ToString(), conexao);

                //Parâmetros
                cmd.Parameters.Add("@EMP_CNPJ", System.Data.SqlDbType.VarChar).Value
                    = $"{empresa}";

                conexao.Open();

                SqlDataReader reader = cmd.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        // Only the exact string "N" turns the requirement off: "S", lowercase "n",
                        // any other text and a NULL result (DBNull gives an empty string) all
                        // leave it true.
                        chaveAcesso = reader["RESULTADO"].ToString() == "N" ? false : true;
                    }
                }
            }

            return chaveAcesso;
        }
    }
}
