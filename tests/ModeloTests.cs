/*
 * Calls the data classes DB, Empresas, Anexos, ChaveAcessoUsuario, Interessado and Sistema
 * directly against the seeded database and checks their results. Its public constants are shared
 * with ComandosTests. xUnit builds a new instance for each test, so the constructor configures the
 * server before every test. Tests that change version rows undo the change in a finally block.
 */
using System;
using System.Linq;
using Xunit;
using ZenmeZa.Classes;
using ZenmeZa.Model;

namespace ZenmeZa.Tests
{
    /// <summary>
    /// As classes do modelo contra o stand-in do SQL Server com os dados de stubs/SqlServer.
    /// </summary>
    public class ModeloTests
    {
        /// <summary>
        /// The first two are company CNPJs and the other two are interested-party codes. Alfa also
        /// signs, with the CPF of the test certificate.
        /// </summary>
        public const string EmpresaA = "12345678000195", EmpresaB = "98765432000110", Alfa = "11222333000181", Beta = "99888777000166";
        public const string Bloqueio = "SELECT ANX01_BLOQUEIO FROM TB_ANX01_ANEXOS_RELACAO WHERE EMP_CNPJ = @p0 AND ANX_ID = @p1";
        public const string InserirVersao = "INSERT INTO TB_VER_VERSAO (SIS_CODIGO, VER_VERSAO, VER_DATA, VER_ATUALIZAR) VALUES (@p0, @p1, @p2, @p3)";
        /// <summary>
        /// Used only to set a version's date and flag, and to put them back in finally.
        /// </summary>
        const string AlterarVersao = "UPDATE TB_VER_VERSAO SET VER_DATA = @p0, VER_ATUALIZAR = @p1 WHERE VER_VERSAO = @p2";

        public ModeloTests()
        {
            Program.ConfigurarServidor();
        }

        [Fact]
        public void TryConnect_SoComASenhaCerta()
        {
            Assert.True(new DB("joao", "senha123").TryConnect());
            Assert.False(new DB("joao", "errada").TryConnect());
        }

        [Fact]
        public void Empresas_UmaVezPorPoliticaEPorInteressado()
        {
            // Assert.Equal compares the sequences in order. Alfa is an interested party, not a
            // user, so the user lookup returns nothing for Alfa.
            Assert.Equal(new[] { "SELVANOR COM", "SELVANOR IND" }, new Empresas().GetEmpresasPorUsuario("joao").Select(e => e.EMP_NOME_ABREV));
            Assert.Equal(new[] { EmpresaA, EmpresaB }, new Empresas().GetEmpresasPorInteressado(Alfa).Select(e => e.EMP_CNPJ));
            Assert.Empty(new Empresas().GetEmpresasPorUsuario(Alfa));
        }

        [Fact]
        public void RegistrarAssinatura_TiraOAnexoDosPendentesDoAssinante()
        {
            Assert.Equal(new[] { 201 }, new Anexos().GetAnexosSemAssinatura(EmpresaA, "1002", Beta).Select(a => a.ANX_ID));
            Assert.False(new Anexos().CheckAssinaturaCertificado(EmpresaA, 201));
            Assert.True(new Anexos().CheckAssinaturaChavePendente(EmpresaA, 201, Beta));

            // Beta's certificate signature ("C") removes 201 from Beta's pending list. For joao
            // the attachment stays pending, with ASSINATURAS equal to "1".
            new Anexos().RegistrarAssinatura(EmpresaA, 201, Beta, "C", "", "dados", true);

            Assert.Empty(new Anexos().GetAnexosSemAssinatura(EmpresaA, "1002", Beta));
            Assert.Equal("1", Assert.Single(new Anexos().GetAnexosSemAssinatura(EmpresaA, "1002", "joao")).ASSINATURAS);
            Assert.True(new Anexos().CheckAssinaturaCertificado(EmpresaA, 201));
            // Once a certificate signature exists, no key signature is pending, which matches the
            // command refusal for attachment 103.
            Assert.False(new Anexos().CheckAssinaturaChavePendente(EmpresaA, 201, "joao"));
            // ANX_TIPO_ASSIN 2: o outro assinante ainda não assinou, mas não conta.
            Assert.False(new Anexos().CheckAssinaturaChavePendente(EmpresaA, 105, Beta));
        }

        [Fact]
        public void BloquearAnexo_SoNoProcessoDoAnexo()
        {
            // Attachment 201 belongs to process 1002 (see the pending list above), so blocking it
            // under process 1001 changes nothing.
            new Anexos().BloquearAnexo(EmpresaA, 1001, 201);
            Assert.NotEqual(true, Apoio.Sql(Bloqueio, EmpresaA, 201));
            new Anexos().BloquearAnexo(EmpresaA, 1002, 201);
            Assert.Equal(true, Apoio.Sql(Bloqueio, EmpresaA, 201));
        }

        [Fact]
        public void GetChave_EAlterarStatus()
        {
            Assert.True(new ChaveAcessoUsuario().GetChave(EmpresaA, Alfa, "234567").USU01_STATUS);
            Assert.Equal("N", new ChaveAcessoUsuario().GetChave(EmpresaA, Alfa, "345678").USU01_VALIDO);
            // An unknown key still returns an object, with USU_CODIGO null, rather than null
            // itself.
            Assert.Null(new ChaveAcessoUsuario().GetChave(EmpresaA, Alfa, "999999").USU_CODIGO);

            // Uma instância serve a várias chamadas.
            var chaves = new ChaveAcessoUsuario();
            // Reusing one instance checks that AlterarStatus and a later GetChave both work after
            // an earlier call. The key goes from unused to used.
            var chave = chaves.GetChave(EmpresaA, Alfa, "567890");
            Assert.Equal(("S", false), (chave.USU01_VALIDO, chave.USU01_STATUS));
            chaves.AlterarStatus(EmpresaA, Alfa, "567890");
            Assert.True(chaves.GetChave(EmpresaA, Alfa, "567890").USU01_STATUS);
        }

        [Fact]
        public void ExigirChaveCertificado_SoNaoExigeComN()
        {
            Assert.False(new Empresas().ExigirChaveCertificado(EmpresaA));
            // EmpresaB's requirement is the same one that makes the certificate command ask for a
            // key.
            Assert.True(new Empresas().ExigirChaveCertificado(EmpresaB));
        }

        [Fact]
        public void GetCpfRepresentante_SoOQueAssina()
        {
            Assert.Equal(Apoio.Cpf, new Interessado().GetCpfRepresentante(Alfa));
            // Beta has no signing representative, so the lookup gives null.
            Assert.Null(new Interessado().GetCpfRepresentante(Beta));
        }

        [Fact]
        public void CheckAtualizacao_NovaVersaoEAtualizacaoObrigatoria()
        {
            // "N" means no newer version, "S" a newer optional version, and "O" a newer mandatory
            // version.
            Assert.Equal("N", new Sistema().CheckAtualizacao());
            try
            {
                // A versão local obrigatória, com milissegundos na data, não é mais nova que ela mesma.
                Apoio.Sql(AlterarVersao, new DateTime(2026, 3, 1, 0, 0, 0, 500), 1, Constants.VersaoLocal);
                Assert.Equal("N", new Sistema().CheckAtualizacao());
                Apoio.Sql(InserirVersao, Constants.sis_codigo, "2.5.0", new DateTime(2026, 6, 1), 0);
                Assert.Equal("S", new Sistema().CheckAtualizacao());
                Apoio.Sql(InserirVersao, Constants.sis_codigo, "2.6.0", new DateTime(2026, 9, 1), 1);
                Assert.Equal("O", new Sistema().CheckAtualizacao());
            }
            finally
            {
                Apoio.Sql("DELETE FROM TB_VER_VERSAO WHERE VER_VERSAO IN (@p0, @p1)", "2.5.0", "2.6.0");
                // Restores the local version's original date without milliseconds and sets its
                // flag back to 0.
                Apoio.Sql(AlterarVersao, new DateTime(2026, 3, 1), 0, Constants.VersaoLocal);
            }
        }
    }
}
