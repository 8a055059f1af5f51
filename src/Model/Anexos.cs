/*
 * Reads and writes attachment signing data in SQL Server: it loads one attachment or the list a
 * stored procedure reports as pending for a company, process and user, tests whether signatures
 * exist or are still owed, records a signature and locks an attachment. Each method builds its SQL
 * text, binds its inputs as typed parameters, opens conexao and runs the command inside a using
 * block that disposes conexao when the block ends. RegistrarAssinatura writes the
 * TB_ANX04_ANEXOS_ASSINAR rows that both check methods read, so a recorded signature can change
 * their answers. Inputs pass through string interpolation, so a null string arrives as an empty
 * string rather than SQL NULL.
 */
using System;
using ZenmeZa.ViewModel;
using System.Data.SqlClient;
using System.Text;
using System.Collections.Generic;

namespace ZenmeZa.Model
{
    internal class Anexos : DB
    {
        public Anexos() : base()
        {
        }

        public Anexos(string usuario, string senha) : base(usuario, senha)
        {
        }

        /// <summary>
        /// Returns the attachment whose ANX_ID equals id. TOP 1 limits the read to one row, and
        /// when none matches the caller gets an AnexosViewModel with none of these fields assigned
        /// here.
        /// </summary>
        public AnexosViewModel GetAnexo(int id)
        {
            AnexosViewModel anexo = new AnexosViewModel();

            using (conexao)
            {
                StringBuilder strSql = new StringBuilder();

                strSql.Append("SELECT TOP 1 * FROM VW_ANX_ANEXOS WHERE ANX_ID = @ANX_ID ");

                SqlCommand cmd = new SqlCommand(strSql.ToString(), conexao);

                //Parâmetros
                cmd.Parameters.Add("@ANX_ID", System.Data.SqlDbType.Int).Value
                    = $"{id}";

                conexao.Open();

                SqlDataReader reader = cmd.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        // ANX_ID goes through ToString and int.Parse, so a NULL value (empty text)
                        // would throw FormatException; the DateTime cast below likewise throws
                        // InvalidCastException on a NULL ANX_DATA.
                        anexo.ANX_ID = int.Parse(reader["ANX_ID"].ToString());
                        anexo.ANX_DESCRICAO = reader["ANX_DESCRICAO"].ToString();
                        anexo.ANX_ARQUIVO = reader["ANX_ARQUIVO"].ToString();
                        anexo.ANX_CHAVE = reader["ANX_CHAVE"].ToString();
                        anexo.ANX_DATA = (DateTime)reader["ANX_DATA"];
                    }
                }
            }

            return anexo;
        }

        /// <summary>
        /// Runs SP_ANX_PROCESSO_ANEXOS_PENDENTES and maps each returned row to a new
        /// AnexosViewModel, in the order the procedure returns them; with no rows the list is
        /// empty, never null. ANX_DATA is not read here, while ASSINATURAS, NOVA_PAG and
        /// ANX05_DT_ASSINATURA are.
        /// </summary>
        public List<AnexosViewModel> GetAnexosSemAssinatura(string cnpj, string processo, string usuario)
        {
            List<AnexosViewModel> listaAnexos = new List<AnexosViewModel>();

            using (conexao)
            {
                StringBuilder strSql = new StringBuilder();

                strSql.Append("EXEC DBO.SP_ANX_PROCESSO_ANEXOS_PENDENTES @EMP_CNPJ, @PRC_NUMERO, @USU_CODIGO ");

                SqlCommand cmd = new SqlCommand(strSql.ToString(), conexao);

                //Parâmetros
                cmd.Parameters.Add("@EMP_CNPJ", System.Data.SqlDbType.VarChar).Value
                    = $"{cnpj}";
                cmd.Parameters.Add("@PRC_NUMERO", System.Data.SqlDbType.VarChar).Value
                    = $"{processo}";
                cmd.Parameters.Add("@USU_CODIGO", System.Data.SqlDbType.VarChar).Value
                    = $"{usuario}";

                conexao.Open();

                SqlDataReader reader = cmd.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        AnexosViewModel anexo = new AnexosViewModel();

                        anexo.ANX_ID = int.Parse(reader["ANX_ID"].ToString());
                        anexo.ANX_DESCRICAO = reader["ANX_DESCRICAO"].ToString();
                        anexo.ANX_ARQUIVO = reader["ANX_ARQUIVO"].ToString();
                        anexo.ANX_CHAVE = reader["ANX_CHAVE"].ToString();
                        anexo.ASSINATURAS = reader["ASSINATURAS"].ToString();
                        anexo.NOVA_PAG = reader["NOVA_PAG"].ToString();
                        // A NULL signature date arrives as DBNull, whose ToString is empty, so it
                        // maps to null; a real date gives non-empty text and is cast directly.
                        if (reader["ANX05_DT_ASSINATURA"].ToString() != "")
                        {
                            anexo.ANX05_DT_ASSINATURA = (DateTime)reader["ANX05_DT_ASSINATURA"];
                        }
                        else
                        {
                            anexo.ANX05_DT_ASSINATURA = null;
                        }

                        listaAnexos.Add(anexo);
                    }
                }
            }

            return listaAnexos;
        }

        /// <summary>
        /// True when TB_ANX04_ANEXOS_ASSINAR holds at least one row for this company and attachment
        /// with ANX04_TIPO 'C', whichever user wrote it; RegistrarAssinatura called with tipo "C"
        /// creates such a row. COUNT(*) returns an int, so the direct cast of the ExecuteScalar
        /// result holds.
        /// </summary>
        public bool CheckAssinaturaCertificado(string cnpj, int anexo)
        {
            int nRetorno = 0;

            StringBuilder strSql = new StringBuilder();

            using (conexao)
            {
                strSql.Append("SELECT COUNT(*) AS NUMERO FROM TB_ANX04_ANEXOS_ASSINAR WHERE EMP_CNPJ = @EMP_CNPJ AND ANX_ID = @ANX_ID AND ANX04_TIPO = 'C' ");

                SqlCommand cmd = new SqlCommand(strSql.ToString(), conexao);

                //Parâmetros
                cmd.Parameters.Add("@EMP_CNPJ", System.Data.SqlDbType.VarChar).Value
                    = $"{cnpj}";
                cmd.Parameters.Add("@ANX_ID", System.Data.SqlDbType.Int).Value
                    = $"{anexo}";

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
        /// Counts signers listed in TB_ANX05_ANEXOS_ASSINANTES for the attachment, other than
        /// usuario_logado, who have no signature row in TB_ANX04_ANEXOS_ASSINAR. Attachments with
        /// ANX_TIPO_ASSIN 2 are excluded, and a NULL type counts as 0. True means at least one
        /// other signer is still pending.
        /// </summary>
        public bool CheckAssinaturaChavePendente(string cnpj, int anexo, string usuario_logado)
        {
            int nRetorno = 0;

            StringBuilder strSql = new StringBuilder();

            using (conexao)
            {
                strSql.Append("SELECT COUNT(*) AS NUMERO FROM VW_ANX01_ANEXOS_RELACAO AS ANX ");
                strSql.Append("INNER JOIN TB_ANX05_ANEXOS_ASSINANTES AS ANX05 ");
                strSql.Append("ON ANX05.EMP_CNPJ = ANX.EMP_CNPJ AND ANX05.ANX_ID = ANX.ANX_ID ");
                strSql.Append("LEFT JOIN TB_ANX04_ANEXOS_ASSINAR AS ANX04 ");
                // Signature rows are matched to signers through ANX04.USU_CODIGO =
                // ANX05.FOR_CODIGO, so a signature counts for a signer only when
                // RegistrarAssinatura received that signer's FOR_CODIGO as usuario.
                strSql.Append("ON ANX04.EMP_CNPJ = ANX.EMP_CNPJ AND ANX04.ANX_ID = ANX.ANX_ID AND ANX04.USU_CODIGO = ANX05.FOR_CODIGO ");
                strSql.Append("WHERE ANX.EMP_CNPJ = @EMP_CNPJ AND ANX.ANX_ID = @ANX_ID AND ISNULL(ANX.ANX_TIPO_ASSIN, 0) <> 2 ");
                // The LEFT JOIN plus ANX04.ANX_ID IS NULL keeps only signers without a signature
                // row. Example: signers A, B and C, logged user A, B has a row and C has none, so
                // the count is 1 and the method returns true.
                strSql.Append("AND ANX04.ANX_ID IS NULL AND ANX05.FOR_CODIGO <> @FOR_CODIGO ");

                SqlCommand cmd = new SqlCommand(strSql.ToString(), conexao);

                //Parâmetros
                cmd.Parameters.Add("@EMP_CNPJ", System.Data.SqlDbType.VarChar).Value
                    = $"{cnpj}";
                cmd.Parameters.Add("@ANX_ID", System.Data.SqlDbType.Int).Value
                    = $"{anexo}";
                cmd.Parameters.Add("@FOR_CODIGO", System.Data.SqlDbType.VarChar).Value
                    = $"{usuario_logado}";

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
        /// Inserts one signature row without checking for an earlier one. The row feeds
        /// CheckAssinaturaCertificado through ANX04_TIPO and CheckAssinaturaChavePendente through
        /// USU_CODIGO.
        /// </summary>
        public void RegistrarAssinatura(string cnpj, int id_anexo, string usuario, string tipo, string chave, string cert_dados, bool nova_pagina)
        {
            using (conexao)
            {
                StringBuilder strSql = new StringBuilder();

                strSql.Append("INSERT INTO TB_ANX04_ANEXOS_ASSINAR ( ");
                strSql.Append("EMP_CNPJ, ANX_ID, USU_CODIGO, ");
                strSql.Append("ANX04_TIPO, ANX04_CHAVE, ANX04_CERT_DADOS, ANX04_NOV_PAG ) ");
                strSql.Append("VALUES ( @EMP_CNPJ, @ANX_ID, @USU_CODIGO, ");
                strSql.Append("@ANX04_TIPO, @ANX04_CHAVE, @ANX04_CERT_DADOS, @ANX04_NOV_PAG ) ");

                SqlCommand cmd = new SqlCommand(strSql.ToString(), conexao);

                //Parâmetros
                cmd.Parameters.Add("@EMP_CNPJ", System.Data.SqlDbType.VarChar).Value
                    = $"{cnpj}";
                cmd.Parameters.Add("@ANX_ID", System.Data.SqlDbType.Int).Value
                    = $"{id_anexo}";
                cmd.Parameters.Add("@USU_CODIGO", System.Data.SqlDbType.VarChar).Value
                    = $"{usuario}";
                cmd.Parameters.Add("@ANX04_TIPO", System.Data.SqlDbType.VarChar).Value
                    = $"{tipo}";
                cmd.Parameters.Add("@ANX04_CHAVE", System.Data.SqlDbType.VarChar).Value
                    = $"{chave}";
                cmd.Parameters.Add("@ANX04_CERT_DADOS", System.Data.SqlDbType.VarChar).Value
                    = $"{cert_dados}";
                // The bool is stored as the text flag "S" for true and "N" for false.
                cmd.Parameters.Add("@ANX04_NOV_PAG", System.Data.SqlDbType.VarChar).Value
                    = $"{(nova_pagina ? "S" : "N")}";                    

                conexao.Open();

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sets ANX01_BLOQUEIO to 1 on the relation row that links this attachment to process
        /// id_processo under TAB_CODIGO 'PRC'. The ISNULL filter touches only rows still at 0 or
        /// NULL, so repeating the call changes nothing, and a missing row goes unreported because
        /// the affected count is discarded.
        /// </summary>
        public void BloquearAnexo(string cnpj, int id_processo, int id_anexo)
        {
            using (conexao)
            {
                StringBuilder strSql = new StringBuilder();

                strSql.Append("UPDATE TB_ANX01_ANEXOS_RELACAO ");
                strSql.Append("SET ANX01_BLOQUEIO = 1 ");
                strSql.Append("WHERE EMP_CNPJ = @EMP_CNPJ AND TAB_CODIGO = 'PRC' AND ANX01_ID_ORIGEM = @ANX01_ID_ORIGEM ");
                strSql.Append("AND ANX_ID = @ANX_ID AND ISNULL(ANX01_BLOQUEIO, 0) = 0 ");

                SqlCommand cmd = new SqlCommand(strSql.ToString(), conexao);

                //Parâmetros
                cmd.Parameters.Add("@EMP_CNPJ", System.Data.SqlDbType.VarChar).Value
                    = $"{cnpj}";
                cmd.Parameters.Add("@ANX01_ID_ORIGEM", System.Data.SqlDbType.Int).Value
                    = $"{id_processo}";
                cmd.Parameters.Add("@ANX_ID", System.Data.SqlDbType.Int).Value
                    = $"{id_anexo}";

                conexao.Open();

                cmd.ExecuteNonQuery();
            }
        }
    }
}
