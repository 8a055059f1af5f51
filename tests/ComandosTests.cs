/*
 * Runs the program's commands end to end through Apoio.Programa, passing command-line arguments
 * and checking the exit code and printed text. Each test then inspects the state the command left
 * behind: the signed PDF read back from AmazonS3, and the attachment's rows read through Apoio.Sql
 * and the model classes. The static using pulls in the CNPJ constants and SQL from ModeloTests, so
 * both test classes work on the same companies, interested parties and Bloqueio query. The test
 * that adds a mandatory version removes it in a finally block, so later commands are not stopped
 * by a forced update.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using iTextSharp.text.pdf;
using Xunit;
using ZenmeZa.Classes;
using ZenmeZa.Model;
using static ZenmeZa.Tests.ModeloTests;

namespace ZenmeZa.Tests
{
    /// <summary>
    /// Os comandos do programa, do início ao fim, contra os stand-ins do SQL Server e do S3.
    /// </summary>
    public class ComandosTests
    {
        /// <summary>
        /// Downloads EmpresaA's attachment from the key "anexos/{cnpj}/{id}.pdf" to a file with a
        /// fresh Guid name. For example, anexo 101 gives "anexos/12345678000195/101.pdf". The bytes
        /// are read into memory before the file is deleted, so the returned reader does not depend
        /// on the temporary file.
        /// </summary>
        static PdfReader LerDoS3(int anexo)
        {
            string caminho = AmazonS3.DownloadFile(Guid.NewGuid() + ".pdf", "anexos/" + EmpresaA + "/" + anexo + ".pdf");
            var leitor = new PdfReader(File.ReadAllBytes(caminho));
            File.Delete(caminho);
            return leitor;
        }

        [Fact]
        public void AtualizacaoObrigatoria_ImpedeOComando()
        {
            // Version flag 1 makes the update check report a mandatory update. The program must
            // then exit with code 1 and print the installer URL without ever reaching the login
            // output that starts with "Usuário:".
            Apoio.Sql(InserirVersao, Constants.sis_codigo, "9.0.0", new DateTime(2026, 9, 1), 1);
            try
            {
                var (codigo, saida) = Apoio.Programa("empresas", "joao", "senha123");
                Assert.Equal(1, codigo);
                Assert.Contains(Constants.url_installer, saida);
                Assert.DoesNotContain("Usuário:", saida);
            }
            finally
            {
                // Deleting by version string inside finally keeps the mandatory version from
                // reaching other tests, even when an assertion above fails.
                Apoio.Sql("DELETE FROM TB_VER_VERSAO WHERE VER_VERSAO = @p0", "9.0.0");
            }
        }

        [Fact]
        public void Empresas_ListaAsDoUsuario()
        {
            var (codigo, saida) = Apoio.Programa("empresas", "joao", "senha123");
            Assert.Equal(0, codigo);
            Assert.Contains("Usuário: JOAO DA SILVA", saida);
            // Each company the user can reach is printed as "CNPJ | short name | full name".
            Assert.Contains(EmpresaA + " | SELVANOR COM | SELVANOR COMERCIO LTDA", saida);
            Assert.Contains(EmpresaB + " | SELVANOR IND | SELVANOR INDUSTRIA SA", saida);
        }

        [Fact]
        public void Anexos_ListaOsPendentesDoInteressado()
        {
            // The arguments are command, user, password, company CNPJ and process number.
            var (codigo, saida) = Apoio.Programa("anexos", Alfa, "senha456", EmpresaA, "1001");
            Assert.Equal(0, codigo);
            Assert.Contains("Empresa: SELVANOR COMERCIO LTDA", saida);
            // Only the leading columns of the pending line are pinned; whatever follows the last
            // separator is not checked.
            Assert.Contains("104 | Termo de aceite | D4E5-F6A7 | 0 | S | ", saida);
        }

        [Fact]
        public void AssinarCertificado_AssinaRegistraEBloqueia()
        {
            // Certificate signing adds the attachment id, the PFX path and its password to the
            // listing arguments.
            var (codigo, saida) = Apoio.Programa("assinar-certificado", Alfa, "senha456", EmpresaA, "1001", "101", Apoio.CertificadoPfx(), "teste");
            // Passing the output as the assertion message shows the program's own error when
            // signing fails.
            Assert.True(codigo == 0, saida);

            PdfReader leitor = LerDoS3(101);
            Assert.Equal(2, leitor.NumberOfPages);
            // Assert.Single requires exactly one signature field, and that signature must verify.
            Assert.True(leitor.AcroFields.VerifySignature(Assert.Single(leitor.AcroFields.GetSignatureNames())).Verify());
            Assert.True(new Anexos().CheckAssinaturaCertificado(EmpresaA, 101));
            // Apoio.Sql returns the scalar from Bloqueio, so true means the attachment's relation
            // row is now blocked.
            Assert.Equal(true, Apoio.Sql(Bloqueio, EmpresaA, 101));
        }

        [Fact]
        public void AssinarCertificado_ComAChaveQuandoAEmpresaAExige()
        {
            // Uma empresa sem logotipo.
            Apoio.Sql("UPDATE TB_EMP_EMPRESA SET EMP_LOGOTIPO = NULL WHERE EMP_CNPJ = @p0", EmpresaB);
            string[] argumentos = { "assinar-certificado", Alfa, "senha456", EmpresaB, "3001", "301", Apoio.CertificadoPfx(), "teste" };
            // EmpresaB requires a key for certificate signing, so without an eighth argument the
            // command exits with code 1.
            Assert.Equal((1, "Chave de acesso inválida."), Saida(Apoio.Programa(argumentos)));

            // The same arguments plus key 678901 succeed, and the key is then marked as used.
            Assert.Equal(0, Apoio.Programa(argumentos.Concat(new[] { "678901" }).ToArray()).Item1);
            Assert.True(new ChaveAcessoUsuario().GetChave(EmpresaB, Alfa, "678901").USU01_STATUS);
        }

        [Fact]
        public void AssinarChave_CarimbaEUsaAChave()
        {
            var (codigo, saida) = Apoio.Programa("assinar-chave", Alfa, "senha456", EmpresaA, "1001", "102", "123456");
            Assert.True(codigo == 0, saida);

            PdfReader leitor = LerDoS3(102);
            // Key signing stamps the text onto the existing page, so the PDF stays at one page.
            // The raw content stream is decoded as code page 1252 to find the PDF string literal.
            Assert.Equal(1, leitor.NumberOfPages);
            Assert.Contains("(Chave de Acesso: 123456)", Encoding.GetEncoding(1252).GetString(leitor.GetPageContent(1)));
            Assert.True(new ChaveAcessoUsuario().GetChave(EmpresaA, Alfa, "123456").USU01_STATUS);
            Assert.Equal(true, Apoio.Sql(Bloqueio, EmpresaA, 102));
        }

        [Fact]
        public void Recusas_DoLoginEDaListagem()
        {
            // Saida trims the output, so each rejection compares exit code 1 with the exact
            // message, without the trailing line break.
            Assert.Equal((1, "Usuário ou senha inválidos."), Saida(Apoio.Programa("empresas", "joao", "errada")));
            Assert.Equal((1, "Usuário não é interessado neste processo."), Saida(Apoio.Programa("anexos", Beta, "senha789", EmpresaA, "1001")));
            Assert.Equal((1, "Empresa não encontrada."), Saida(Apoio.Programa("anexos", Alfa, "senha456", "00000000000000", "1001")));
        }

        [Fact]
        public void Recusas_DaAssinatura()
        {
            Assert.Contains("não está pendente", Apoio.Programa("assinar-chave", Beta, "senha789", EmpresaA, "1001", "101", "456789").Item2);
            // Following ModeloTests, 234567 is already used, 345678 is marked invalid ("N"), and
            // 999999 does not exist. All three give the same message.
            foreach (string chave in new[] { "234567", "345678", "999999" })
            {
                Assert.Equal((1, "Chave de acesso inválida."), Saida(Apoio.Programa("assinar-chave", Alfa, "senha456", EmpresaA, "1001", "104", chave)));
            }
            // The test certificate carries Alfa's representative CPF (see GetCpfRepresentante), so
            // Beta cannot sign with it.
            Assert.Equal((1, "O certificado não pertence ao interessado."),
                Saida(Apoio.Programa("assinar-certificado", Beta, "senha789", EmpresaA, "1001", "103", Apoio.CertificadoPfx(), "teste")));

            // Com o certificado de um assinante, o outro não pode mais assinar com chave; e o anexo fica aberto para ele.
            Assert.Equal(0, Apoio.Programa("assinar-certificado", Alfa, "senha456", EmpresaA, "1001", "103", Apoio.CertificadoPfx(), "teste").Item1);
            // Another signer is still pending, so Alfa's certificate signature does not block
            // attachment 103.
            Assert.NotEqual(true, Apoio.Sql(Bloqueio, EmpresaA, 103));
            Assert.Contains("já tem assinatura com certificado digital", Apoio.Programa("assinar-chave", Beta, "senha789", EmpresaA, "1001", "103", "456789").Item2);
        }

        [Fact]
        public void DownloadFile_ChaveInexistenteNoS3()
        {
            // Assert.Throws needs the exact type Exception. DownloadFile reports a missing key
            // with a message that starts with "Erro S3:".
            var erro = Assert.Throws<Exception>(() => AmazonS3.DownloadFile("inexistente.pdf", "anexos/nao-existe.pdf"));
            Assert.StartsWith("Erro S3:", erro.Message);
        }

        /// <summary>
        /// Trims only the text and keeps the exit code as it is.
        /// </summary>
        static (int, string) Saida((int, string) resultado)
        {
            return (resultado.Item1, resultado.Item2.Trim());
        }
    }
}
