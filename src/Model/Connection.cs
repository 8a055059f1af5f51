/*
 * Builds the SELVANOR connection string from Constants on every call, so an ENVIRONMENT change
 * takes effect on the next call. It returns text only and opens nothing.
 */
using ZenmeZa.Classes;

namespace ZenmeZa.Model
{
    public static class Connection
    {
        public static string GetConnectionString()
        {
            // Any ENVIRONMENT value other than exactly "PRODUCTION", case included, selects the
            // development server.
            var servidor = Constants.ENVIRONMENT == "PRODUCTION" ?
                            Constants.sql_serv_prod : Constants.sql_serv_desenv;
            var usuario = Constants.sql_usr;
            var senha = Constants.sql_pwd;
            return "Server=" + servidor + ";Workstation ID=" + System.Environment.MachineName + ";App=" + Constants.app_name +
                        ";Database=SELVANOR;User Id=" + usuario + ";Password = " + senha + ";";
        }
    }
}
