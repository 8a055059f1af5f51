/*
 * Gives model subclasses a SELVANOR connection, using the server chosen by ENVIRONMENT and either
 * the shared SQL login or one passed in. Both constructors set Servidor, User and Pwd before
 * calling Criar, which reads them. The conexao property replaces a disposed connection with a
 * fresh one from Criar, so subclasses can wrap it in using in every query method. TryConnect tests
 * the credentials by opening and then closing that connection.
 */
using System;
using System.Data.SqlClient;
using ZenmeZa.Classes;

namespace ZenmeZa.Model
{
    /// <summary>
    /// Base for model classes; each instance owns an unopened connection to SELVANOR.
    /// </summary>
    public class DB
    {
        string Servidor { get; set; }
        string User { get; set; }
        string Pwd { get; set; }

        SqlConnection conexaoAtual;

        /// <summary>
        /// The instance's connection. A method's using (conexao) disposes it, which clears its
        /// connection string, so the next call gets a new one.
        /// </summary>
        protected SqlConnection conexao
        {
            get
            {
                // In a new instance the field is null, and this test leaves it null so the
                // constructor's check can fill it.
                if (conexaoAtual != null && conexaoAtual.ConnectionString == "")
                {
                    conexaoAtual = Criar();
                }
                return conexaoAtual;
            }
            set { conexaoAtual = value; }
        }

        public DB()
        {
            Servidor = Constants.ENVIRONMENT == "PRODUCTION" ?
                        Constants.sql_serv_prod : Constants.sql_serv_desenv;
            User = Constants.sql_usr;
            Pwd = Constants.sql_pwd;
            if (conexao == null)
            {
                conexao = Criar();
            }
        }

        public DB(string uid, string pwd)
        {
            Servidor = Constants.ENVIRONMENT == "PRODUCTION" ?
                        Constants.sql_serv_prod : Constants.sql_serv_desenv;
            User = uid;
            Pwd = pwd;
            if (conexao == null)
            {
                conexao = Criar();
            }
        }

        public SqlConnection Criar()
        {
            return new SqlConnection("Server=" + Servidor + ";Workstation ID=" + Environment.MachineName + ";App=" + Constants.app_name +
                ";Database=SELVANOR;User Id=" + User + ";Password = " + Pwd + ";");
        }

        public bool TryConnect()
        {
            bool retorno = true;
            try
            {
                conexao.Open();
                retorno = true;
                // Close, unlike Dispose, keeps the connection string, so the property hands back
                // this same object afterwards.
                conexao.Close();
            }
            catch (Exception)
            {
                // Every failure, from a wrong password to an unreachable server, ends up as false,
                // and the cause is not reported.
                retorno = false;
            }
            return retorno;
        }
    }
}
