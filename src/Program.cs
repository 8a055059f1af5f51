/*
 * Reads the command name and its arguments, prints the usage text and returns 1 when the name is
 * unknown or the argument count is out of range, and otherwise runs the command through Comandos.
 * Before logging in, it points the SQL server at SQL_SERVIDOR when that variable is set and stops
 * if a mandatory update exists. Any exception on the way is printed as its message and gives exit
 * code 1; success gives 0.
 */
using System;
using ZenmeZa.Classes;
using ZenmeZa.Servicos;

namespace ZenmeZa
{
    static class Program
    {
        /// <summary>
        /// Printed for an unknown command or a wrong number of arguments.
        /// </summary>
        const string Uso =
            "Uso: ZenmeZa.exe <comando> ...\n" +
            "  empresas <usuario> <senha>\n" +
            "  anexos <usuario> <senha> <cnpj> <processo>\n" +
            "  assinar-certificado <usuario> <senha> <cnpj> <processo> <anexo> <arquivo.pfx> <senha-pfx> [chave]\n" +
            "  assinar-chave <usuario> <senha> <cnpj> <processo> <anexo> <chave>";

        /// <summary>
        /// O servidor SQL desta máquina, antes de qualquer classe do modelo ser criada.
        /// </summary>
        public static void ConfigurarServidor()
        {
            string servidor = Environment.GetEnvironmentVariable("SQL_SERVIDOR");
            // When SQL_SERVIDOR is unset or empty, the server names in Constants stay as they are.
            if (!string.IsNullOrEmpty(servidor))
            {
                // Both the production and development entries get the same value, so the override
                // holds whichever of them is read.
                Constants.sql_serv_prod = servidor;
                Constants.sql_serv_desenv = servidor;
            }
        }

        public static int Main(string[] args)
        {
            // Exact argument count per command, command name included, in the order of the names
            // below: "empresas u s" is 3. assinar-certificado may take a ninth, the optional key.
            int[] argumentos = { 3, 5, 8, 7 };
            int comando = args.Length == 0 ? -1 : Array.IndexOf(new[] { "empresas", "anexos", "assinar-certificado", "assinar-chave" }, args[0]);
            // The comando < 0 test comes first, so argumentos is never indexed with -1. Example:
            // "anexos u s 123" has 4 arguments, fewer than 5, so usage is printed.
            if (comando < 0 || args.Length < argumentos[comando] || args.Length > (comando == 2 ? 9 : argumentos[comando]))
            {
                Console.WriteLine(Uso);
                return 1;
            }
            try
            {
                // Runs before the update check and the login, which both create model objects that
                // must see the chosen server.
                ConfigurarServidor();
                if (!Comandos.VerificarAtualizacao())
                {
                    return 1;
                }
                // The constructor throws on bad credentials, and the catch below turns that into
                // its message and exit code 1.
                var comandos = new Comandos(args[1], args[2]);
                switch (comando)
                {
                    case 0: comandos.ListarEmpresas(); break;
                    case 1: comandos.ListarAnexos(args[3], args[4]); break;
                    // A non-numeric attachment id makes int.Parse throw, which is also reported by
                    // the catch. Without a ninth argument the key is null.
                    case 2: comandos.AssinarCertificado(args[3], args[4], int.Parse(args[5]), args[6], args[7], args.Length > 8 ? args[8] : null); break;
                    default: comandos.AssinarChave(args[3], args[4], int.Parse(args[5]), args[6]); break;
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
