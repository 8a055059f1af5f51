using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;
using ZenmeZa.Model;

// Os testes mudam os dados dos stand-ins (e o aviso de atualização vale para todo comando): um de cada vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenmeZa.Tests
{
    /// <summary>
    /// Arquivos dos testes (PDFs de entrada, um certificado autoassinado e um logotipo), o programa
    /// rodado como na linha de comando e consultas diretas aos dados.
    /// </summary>
    static class Apoio
    {
        public const string Cpf = "12345678909";
        public static readonly byte[] Logo = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAQAAAAECAIAAAAmkwkpAAAAEElEQVR4nGNIrJ4KRwzEcQBUshcR5y+TgAAAAABJRU5ErkJggg==");
        static X509Certificate2 certificado;
        static string pfx;

        public static string Temporario(string extensao)
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extensao);
        }

        public static string CriarPdf(int paginas)
        {
            string caminho = Temporario(".pdf");
            using (var fluxo = new FileStream(caminho, FileMode.Create))
            {
                var documento = new Document(PageSize.A4);
                PdfWriter.GetInstance(documento, fluxo);
                documento.Open();
                for (int pagina = 1; pagina <= paginas; pagina++)
                {
                    documento.NewPage();
                    documento.Add(new Paragraph("Documento de teste, página " + pagina));
                }
                documento.Close();
            }
            return caminho;
        }

        /// <summary>
        /// Um PFX feito com openssl, com o CN na forma NOME:CPF.
        /// </summary>
        public static X509Certificate2 Certificado()
        {
            if (certificado == null)
            {
                certificado = new X509Certificate2(CertificadoPfx(), "teste");
            }
            return certificado;
        }

        /// <summary>
        /// O caminho do PFX, de senha "teste".
        /// </summary>
        public static string CertificadoPfx()
        {
            if (pfx == null)
            {
                string pasta = Temporario("");
                Directory.CreateDirectory(pasta);
                Executar("openssl", "req -x509 -newkey rsa:2048 -nodes -days 30 -keyout chave.pem -out cert.pem -subj \"/CN=MARIA SOUZA:" + Cpf + "\"", pasta);
                Executar("openssl", "pkcs12 -export -inkey chave.pem -in cert.pem -out cert.pfx -passout pass:teste -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1", pasta);
                pfx = Path.Combine(pasta, "cert.pfx");
            }
            return pfx;
        }

        /// <summary>
        /// O código de saída do programa com estes argumentos e o que ele escreveu.
        /// </summary>
        public static (int, string) Programa(params string[] argumentos)
        {
            var saida = new StringWriter();
            TextWriter anterior = Console.Out;
            Console.SetOut(saida);
            try
            {
                return (Program.Main(argumentos), saida.ToString());
            }
            finally
            {
                Console.SetOut(anterior);
            }
        }

        /// <summary>
        /// Executa o SQL, com os valores nos parâmetros @p0, @p1..., pelo login compartilhado do programa.
        /// </summary>
        public static object Sql(string comando, params object[] valores)
        {
            Program.ConfigurarServidor();
            using (SqlConnection conexao = new DB().Criar())
            {
                var cmd = new SqlCommand(comando, conexao);
                for (int i = 0; i < valores.Length; i++)
                {
                    cmd.Parameters.AddWithValue("@p" + i, valores[i]);
                }
                conexao.Open();
                return cmd.ExecuteScalar();
            }
        }

        static void Executar(string programa, string argumentos, string pasta)
        {
            var processo = Process.Start(new ProcessStartInfo(programa, argumentos) { WorkingDirectory = pasta, UseShellExecute = false, RedirectStandardError = true });
            processo.StandardError.ReadToEnd();
            processo.WaitForExit();
        }
    }
}
