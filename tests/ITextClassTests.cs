/*
 * Signs PDFs created by Apoio.CriarPdf into temporary files through iTextClass, then reopens them
 * with iTextSharp to check page counts and to verify every signature field. The tests also check
 * the data string returned by certificate signing, the key text written on the signature page, the
 * removal of the output file when signing fails, and CN parsing. The shared Anexo supplies the id,
 * key and date used on the signature page.
 */
using System;
using System.IO;
using System.Text;
using iTextSharp.text.pdf;
using Xunit;
using ZenmeZa.Classes;
using ZenmeZa.ViewModel;

namespace ZenmeZa.Tests
{
    public class ITextClassTests
    {
        /// <summary>
        /// Shared by every test and only read. Its key A1B2-C3D4 must appear at the end of the
        /// returned signature data.
        /// </summary>
        static readonly AnexosViewModel Anexo = new AnexosViewModel { ANX_ID = 101, ANX_CHAVE = "A1B2-C3D4", ANX_DATA = new DateTime(2026, 11, 2) };

        /// <summary>
        /// Requires exactly the given number of signatures, and each must verify on its own. The
        /// reader is closed afterwards so the file is released.
        /// </summary>
        static void AssinaturasValidas(string pdf, int quantas)
        {
            var leitor = new PdfReader(pdf);
            var nomes = leitor.AcroFields.GetSignatureNames();
            Assert.Equal(quantas, nomes.Count);
            foreach (string nome in nomes)
            {
                Assert.True(leitor.AcroFields.VerifySignature(nome).Verify());
            }
            leitor.Close();
        }

        [Fact]
        public void SignPdfNovo_AcrescentaPaginaDeAssinaturasEEmpilhaAsSeguintes()
        {
            string entrada = Apoio.CriarPdf(1), primeira = Apoio.Temporario(".pdf"), segunda = Apoio.Temporario(".pdf");

            // A fixed signing time makes the returned text predictable. The result is the
            // certificate serial, then "|", the visible signature text, then "|" and the CPF.
            string dados = iTextClass.SignPdfNovo(Apoio.Certificado(), entrada, primeira, Apoio.Logo, true, false, 0, Anexo, new DateTime(2026, 1, 15, 10, 30, 0));
            // The visible text uses "\n" line breaks, the CN "name:CPF" and a day/month/year time
            // with seconds.
            Assert.StartsWith(Apoio.Certificado().SerialNumber + "|Assinado com certificado digital de \nMARIA SOUZA:" + Apoio.Cpf + "\nData: 15/01/2026 10:30:00", dados);
            Assert.EndsWith("Chave Anexo: A1B2-C3D4|" + Apoio.Cpf, dados);
            Assert.Equal(2, new PdfReader(primeira).NumberOfPages);
            AssinaturasValidas(primeira, 1);

            // Here the first call, with index 0, adds a signature page (one page becomes two).
            // This second call, with index 1, stays at two pages, and both signatures still
            // verify.
            iTextClass.SignPdfNovo(Apoio.Certificado(), primeira, segunda, null, false, false, 1, Anexo);
            Assert.Equal(2, new PdfReader(segunda).NumberOfPages);
            AssinaturasValidas(segunda, 2);
        }

        [Fact]
        public void SignPdfNovo_NoDocumentoOSegundoAssinanteTambemAssina()
        {
            string entrada = Apoio.CriarPdf(2), primeira = Apoio.Temporario(".pdf"), segunda = Apoio.Temporario(".pdf");

            // With a two-page source and the sixth argument true, both consecutive signatures must
            // still verify.
            iTextClass.SignPdfNovo(Apoio.Certificado(), entrada, primeira, null, false, true, 0, Anexo);
            iTextClass.SignPdfNovo(Apoio.Certificado(), primeira, segunda, null, false, true, 1, Anexo);
            AssinaturasValidas(segunda, 2);
        }

        [Fact]
        public void SignPdfChaveNovo_EscreveAChaveNaPaginaDeAssinaturas()
        {
            string entrada = Apoio.CriarPdf(1), saida = Apoio.Temporario(".pdf");
            var usuario = new UsuariosViewModel { USU_CODIGO = "11222333000181", USU_NOME = "ALFA SERVICOS LTDA" };
            var chave = new ChaveAcessoUsuarioViewModel { USU01_CHAVE = 123456, USU01_DATA = DateTime.Now };

            // Key signing takes no certificate. Instead it writes the user's name, code and key
            // onto the added page 2, which the test reads as code page 1252 text.
            iTextClass.SignPdfChaveNovo(entrada, saida, Apoio.Logo, true, false, 0, usuario, Anexo, chave);

            var leitor = new PdfReader(saida);
            Assert.Equal(2, leitor.NumberOfPages);
            string pagina = Encoding.GetEncoding(1252).GetString(leitor.GetPageContent(2));
            Assert.Contains("(Chave de Acesso: 123456)", pagina);
            Assert.Contains("(ALFA SERVICOS LTDA 11222333000181)", pagina);
        }

        [Fact]
        public void Assinaturas_ApagamOArquivoDeSaidaQuandoFalham()
        {
            string entrada = Apoio.CriarPdf(1), saida = Apoio.Temporario(".pdf");
            // A certificate rebuilt from RawData alone has no private key, so signing must throw
            // and leave no output file.
            var semChavePrivada = new System.Security.Cryptography.X509Certificates.X509Certificate2(Apoio.Certificado().RawData);

            Assert.ThrowsAny<Exception>(() => iTextClass.SignPdfNovo(semChavePrivada, entrada, saida, null, true, false, 0, Anexo));
            Assert.False(File.Exists(saida));
            // Com um logotipo que não é imagem, o erro é o do logotipo.
            var erroLogo = Assert.Throws<Exception>(() => iTextClass.SignPdfNovo(Apoio.Certificado(), entrada, saida, Encoding.ASCII.GetBytes("sem imagem"), true, false, 0, Anexo));
            // The image error from iTextSharp comes through unchanged, while the key variant below
            // reports only "Falha ao assinar arquivo.". In both cases the output file is removed.
            Assert.Equal("The byte array is not a recognized imageformat.", erroLogo.Message);
            Assert.False(File.Exists(saida));

            var erro = Assert.Throws<Exception>(() => iTextClass.SignPdfChaveNovo(entrada, saida, new byte[] { 1, 2, 3 }, true, false, 0,
                new UsuariosViewModel(), Anexo, new ChaveAcessoUsuarioViewModel()));
            Assert.Equal("Falha ao assinar arquivo.", erro.Message);
            Assert.False(File.Exists(saida));
        }

        [Fact]
        public void ExtractCnpjCpfFromCN_TomaODocumentoDepoisDosDoisPontos()
        {
            // ExtractCN returns the CN value up to the next comma. The document is whatever
            // follows the colon. Without a colon the result is empty, and without a CN it is null.
            string cn = iTextClass.ExtractCN("CN=MARIA SOUZA:12345678909, OU=AC Teste, O=ICP-Brasil, C=BR");
            Assert.Equal("MARIA SOUZA:12345678909", cn);
            Assert.Equal("12345678909", iTextClass.ExtractCnpjCpfFromCN(cn));
            Assert.Equal("", iTextClass.ExtractCnpjCpfFromCN("MARIA SOUZA"));
            Assert.Null(iTextClass.ExtractCN("O=ICP-Brasil, C=BR"));
        }
    }
}
