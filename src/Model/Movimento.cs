/*
 * Appends one movement record to a process in TB_PRM_PROCESSO_MOVIMENTO, with a fixed PRS_CODIGO
 * and an EXO_CODIGO derived from the current year.
 */
using System;
using System.Data.SqlClient;
using System.Text;

namespace ZenmeZa.Model
{
    internal class Movimento : DB
    {
        public Movimento() : base()
        {
        }

        public Movimento(string usuario, string senha) : base(usuario, senha)
        {
        }

        /// <summary>
        /// Every call inserts a new row; nothing checks for an earlier identical movement.
        /// </summary>
        public void RegistrarMovimento(string cnpj, string processo, string descricao, string usuario)
        {
            using (conexao)
            {
                StringBuilder strSql = new StringBuilder();

                strSql.Append("INSERT INTO TB_PRM_PROCESSO_MOVIMENTO ");
                strSql.Append("( EMP_CNPJ, PRC_NUMERO, PRS_CODIGO, EXO_CODIGO, PRM_DESCRICAO, USU_CODIGO ) ");
                strSql.Append("VALUES ( @EMP_CNPJ, @PRC_NUMERO, @PRS_CODIGO, @EXO_CODIGO, @PRM_DESCRICAO, @USU_CODIGO ) ");

                SqlCommand cmd = new SqlCommand(strSql.ToString(), conexao);

                //Parâmetros
                cmd.Parameters.Add("@EMP_CNPJ", System.Data.SqlDbType.VarChar).Value
                    = $"{cnpj}";
                cmd.Parameters.Add("@PRC_NUMERO", System.Data.SqlDbType.VarChar).Value
                    = $"{processo}";
                // PRS_CODIGO is the fixed text "510" for every movement this method records.
                cmd.Parameters.Add("@PRS_CODIGO", System.Data.SqlDbType.VarChar).Value
                    = "510";
                // EXO_CODIGO is the year from the local clock followed by "00", so calls made on
                // either side of a new year produce different values.
                cmd.Parameters.Add("@EXO_CODIGO", System.Data.SqlDbType.VarChar).Value
                    = $"{DateTime.Now.Year}00";
                cmd.Parameters.Add("@PRM_DESCRICAO", System.Data.SqlDbType.VarChar).Value
                    = $"{descricao}";
                cmd.Parameters.Add("@USU_CODIGO", System.Data.SqlDbType.VarChar).Value
                    = $"{usuario}";

                conexao.Open();

                cmd.ExecuteNonQuery();
            }
        }
    }
}
