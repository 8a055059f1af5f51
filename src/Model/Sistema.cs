/*
 * Decides whether the installed version needs updating by comparing it with this system's version
 * records in SELVANOR. CheckAtualizacao runs three queries on one open connection. The first finds
 * the newest version for sis_codigo, the second finds the release date of VersaoLocal, and the
 * third counts newer releases flagged VER_ATUALIZAR. It returns "O" when a flagged newer release
 * exists. Otherwise it returns "S" when the local and newest versions differ, and "N" when they
 * match.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using ZenmeZa.Classes;

namespace ZenmeZa.Model
{
    /// <summary>
    /// Each instance builds its own connection in the DB constructor; CheckAtualizacao disposes it,
    /// and DB gives the next check a new one.
    /// </summary>
    class Sistema: DB
    {
        /// <summary>
        /// Lives on the instance. If the first query finds no rows, a later call on the same object
        /// still sees the earlier value. On a fresh object it stays null, which makes the final
        /// comparison give "S".
        /// </summary>
        string VersaoServidor;

        public string CheckAtualizacao()
        {
            DateTime? DataAtu = null;
            // The using block disposes conexao on exit; a second call on the same instance gets a
            // new one from DB.
            using (conexao)
            {
                conexao.Open();
                var textQuery = new StringBuilder();
                textQuery.Append("SELECT TOP 1 VER_VERSAO FROM TB_VER_VERSAO WHERE SIS_CODIGO = @SIS_CODIGO ORDER BY VER_DATA DESC ");
                SqlCommand queryVer = new SqlCommand(textQuery.ToString(), conexao);
                queryVer.Parameters.Add("@SIS_CODIGO", System.Data.SqlDbType.VarChar).Value = String.Format("{0}", Constants.sis_codigo);
                SqlDataReader dr = queryVer.ExecuteReader();
                if (dr.HasRows)
                {
                    // TOP 1 with ORDER BY VER_DATA DESC means at most one row comes back, so this
                    // loop assigns once.
                    while (dr.Read())
                    {
                        VersaoServidor = dr["VER_VERSAO"].ToString();
                    }
                }
                queryVer.Dispose();
                // Each reader is closed before the next ExecuteReader, because a connection string
                // without MARS allows only one open reader per connection.
                dr.Close();

                var textQueryVer = new StringBuilder();
                textQueryVer.Append("SELECT TOP 1 VER_DATA FROM TB_VER_VERSAO WHERE VER_VERSAO = @VER_VERSAO ");
                SqlCommand queryData = new SqlCommand(textQueryVer.ToString(), conexao);
                queryData.Parameters.Add("@VER_VERSAO", System.Data.SqlDbType.VarChar).Value = String.Format("{0}", Constants.VersaoLocal);
                SqlDataReader drVer = queryData.ExecuteReader();
                if (drVer.HasRows)
                {
                    while (drVer.Read())
                    {
                        DataAtu = (DateTime)drVer["VER_DATA"];
                    }
                }
                queryData.Dispose();
                drVer.Close();

                var textQueryAtu = new StringBuilder();
                textQueryAtu.Append("SELECT COUNT(*) AS NUMERO FROM TB_VER_VERSAO WHERE SIS_CODIGO = @SIS_CODIGO ");
                textQueryAtu.Append("AND VER_DATA > @VER_DATA AND VER_ATUALIZAR = 1 ");
                
                SqlCommand queryAtu = new SqlCommand(textQueryAtu.ToString(), conexao);
                queryAtu.Parameters.Add("@SIS_CODIGO", System.Data.SqlDbType.VarChar).Value = String.Format("{0}", Constants.sis_codigo);
                if(DataAtu.HasValue)
                {
                    queryAtu.Parameters.Add("@VER_DATA", System.Data.SqlDbType.DateTime).Value = DataAtu.Value;
                }
                else
                {
                    // When VersaoLocal has no record, the cutoff is the current time, so only
                    // flagged releases dated in the future are counted.
                    queryAtu.Parameters.Add("@VER_DATA", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                }
                // Example: a flagged 2.5.0 dated after local 2.4.0 gives a count of 1 and "O". If
                // 2.5.0 is not flagged, the count is 0 and the version comparison below gives "S".
                var numero = (int)queryAtu.ExecuteScalar();
                if(numero > 0)
                {
                    return "O";
                }
            }
            if (Constants.VersaoLocal != VersaoServidor)
            {
                return "S";
            }
            else
            {
                return "N";
            }
        }
    }
}
