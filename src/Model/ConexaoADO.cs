/*
 * Builds two SqlConnection objects from one server, user and password; they differ only in the
 * database name. The constructor stores the credentials before calling Criar and CriarConImagem,
 * because both read them. Every call to either method returns a new, unopened connection, which
 * the caller opens and disposes.
 */
using System;
using System.Data.SqlClient;
using ZenmeZa.Classes;

namespace ZenmeZa.Model
{
    /// <summary>
    /// Holds two unopened connections with the same credentials, one to SELVANOR and one to
    /// SELVANOR_IMAGEM.
    /// </summary>
    public class ConexaoADO
    {
        protected SqlConnection conexao;
        protected SqlConnection conexaoImagem;

        string servidor, usuario, senha;

        public ConexaoADO(string servidor, string usuario, string senha)
        {
            this.servidor = servidor;
            this.usuario = usuario;
            this.senha = senha;

            // conexao has no initializer, so in a new instance this test passes and both fields
            // get filled.
            if (conexao == null)
            {
                conexao = Criar();
                conexaoImagem = CriarConImagem();
            }
        }

        public SqlConnection Criar()
        {
            return new SqlConnection("Server=" + servidor + ";Workstation ID=" + Environment.MachineName + ";App=DeskTAD" +
                ";Database=SELVANOR;User Id=" + usuario + ";Password = " + senha + ";");
        }

        public SqlConnection CriarConImagem()
        {
            return new SqlConnection("Server=" + servidor + ";Workstation ID=" + Environment.MachineName + ";App=DeskTAD" +
                ";Database=SELVANOR_IMAGEM;User Id=" + usuario + ";Password = " + senha + ";");
        }
    }
}
