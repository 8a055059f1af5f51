using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace ZenmeZa.Tests
{
    /// <summary>
    /// Arquivos dos testes: PDFs de entrada, um certificado autoassinado e um logotipo.
    /// </summary>
    static class Apoio
    {
        public const string Cpf = "12345678909";
        public static readonly byte[] Logo = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAQAAAAECAIAAAAmkwkpAAAAEElEQVR4nGNIrJ4KRwzEcQBUshcR5y+TgAAAAABJRU5ErkJggg==");
        static X509Certificate2 certificado;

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
                string pasta = Temporario("");
                Directory.CreateDirectory(pasta);
                Executar("openssl", "req -x509 -newkey rsa:2048 -nodes -days 30 -keyout chave.pem -out cert.pem -subj \"/CN=MARIA SOUZA:" + Cpf + "\"", pasta);
                Executar("openssl", "pkcs12 -export -inkey chave.pem -in cert.pem -out cert.pfx -passout pass:teste -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1", pasta);
                certificado = new X509Certificate2(Path.Combine(pasta, "cert.pfx"), "teste");
            }
            return certificado;
        }

        static void Executar(string programa, string argumentos, string pasta)
        {
            var processo = Process.Start(new ProcessStartInfo(programa, argumentos) { WorkingDirectory = pasta, UseShellExecute = false, RedirectStandardError = true });
            processo.StandardError.ReadToEnd();
            processo.WaitForExit();
        }
    }
}
