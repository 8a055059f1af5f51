/*
 * Runs each command for one user whose credentials the constructor checked by opening a database
 * connection, and builds a fresh model object with those same credentials for every query. Both
 * signing commands follow one path: AnexoPendente finds the attachment among the user's pending
 * ones, the command's own checks run, and Assinar downloads the PDF from S3, signs it through the
 * callback it is given and uploads it to the same key. After that the signature is registered, the
 * key is marked where one was used, and Concluir records the movement and may lock the attachment.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using ZenmeZa.Classes;
using ZenmeZa.Model;
using ZenmeZa.ViewModel;

namespace ZenmeZa.Servicos
{
    /// <summary>
    /// Os fluxos dos comandos do programa para um usuário logado.
    /// </summary>
    internal class Comandos
    {
        /// <summary>
        /// Set only after a successful connection, and passed to every model object the commands
        /// create.
        /// </summary>
        string usuario, senha;

        public Comandos(string usuario, string senha)
        {
            // A failed connection throws, so no instance ever holds unchecked credentials.
            if (!new DB(usuario, senha).TryConnect())
            {
                throw new Exception("Usuário ou senha inválidos.");
            }
            this.usuario = usuario;
            this.senha = senha;
        }

        /// <summary>
        /// Falso quando há uma atualização obrigatória, e o comando não deve seguir.
        /// </summary>
        public static bool VerificarAtualizacao()
        {
            // "O" blocks the command, "S" only warns, and any other value lets it go on silently.
            string atualizacao = new Sistema().CheckAtualizacao();
            if (atualizacao == "O")
            {
                Console.WriteLine("Existe uma atualização obrigatória do " + Constants.app_name + ": " + Constants.url_installer);
                return false;
            }
            if (atualizacao == "S")
            {
                Console.WriteLine("Existe uma nova versão do " + Constants.app_name + ": " + Constants.url_installer);
            }
            return true;
        }

        public void ListarEmpresas()
        {
            Console.WriteLine("Usuário: " + new Usuarios(usuario, senha).GetUsuario(usuario).USU_NOME);
            // Interessado users get the companies linked to them as interessado, and all other
            // users get the companies of their user.
            var empresas = new Interessado(usuario, senha).ValidaInteressadoAcesso(usuario) ?
                new Empresas(usuario, senha).GetEmpresasPorInteressado(usuario) :
                new Empresas(usuario, senha).GetEmpresasPorUsuario(usuario);
            foreach (EmpresasViewModel empresa in empresas)
            {
                Console.WriteLine(empresa.EMP_CNPJ + " | " + empresa.EMP_NOME_ABREV + " | " + empresa.EMP_NOME);
            }
        }

        public void ListarAnexos(string cnpj, string processo)
        {
            // A company that is not found is detected by its null name.
            string empresa = new Empresas(usuario, senha).GetEmpresa(cnpj).EMP_NOME;
            if (empresa == null)
            {
                throw new Exception("Empresa não encontrada.");
            }
            if (!new Interessado(usuario, senha).ValidaInteressado(cnpj, processo, usuario))
            {
                throw new Exception("Usuário não é interessado neste processo.");
            }
            Console.WriteLine("Empresa: " + empresa + " - Processo: " + processo);
            var anexos = new Anexos(usuario, senha).GetAnexosSemAssinatura(cnpj, processo, usuario);
            foreach (AnexosViewModel anexo in anexos)
            {
                Console.WriteLine(anexo.ANX_ID + " | " + anexo.ANX_DESCRICAO + " | " + anexo.ANX_CHAVE + " | " +
                    anexo.ASSINATURAS + " | " + anexo.NOVA_PAG + " | " + anexo.ANX05_DT_ASSINATURA);
            }
            // Checked after the loop, so an empty list prints only the header line and this
            // message.
            if (anexos.Count == 0)
            {
                Console.WriteLine("Nenhum anexo pendente de assinatura.");
            }
        }

        public void AssinarCertificado(string cnpj, string processo, int id_anexo, string arquivoPfx, string senhaPfx, string chave)
        {
            // The attachment is checked before the PFX is opened; a wrong file or PFX password
            // makes the X509Certificate2 constructor throw.
            AnexosViewModel anexo = AnexoPendente(cnpj, processo, id_anexo);
            var certificado = new X509Certificate2(arquivoPfx, senhaPfx);
            // The key is validated only when the company requires one with the certificate;
            // otherwise the chave argument is ignored.
            bool exigirChave = new Empresas(usuario, senha).ExigirChaveCertificado(cnpj);
            if (exigirChave)
            {
                ValidarChave(cnpj, chave);
            }
            if (new Interessado(usuario, senha).ValidaInteressadoAcesso(usuario))
            {
                // For interessado users, the CPF or CNPJ taken from the certificate's CN must
                // match either the login or the representative's CPF.
                string documento = iTextClass.ExtractCnpjCpfFromCN(iTextClass.ExtractCN(certificado.Subject));
                if (documento != usuario && documento != new Interessado(usuario, senha).GetCpfRepresentante(usuario))
                {
                    throw new Exception("O certificado não pertence ao interessado.");
                }
            }
            // Set by the callback when Assinar runs it, then stored with the signature record.
            string dados = null;
            Assinar(cnpj, anexo, (entrada, saida, logo, nova_pagina, no_documento, assinaturas) =>
                dados = iTextClass.SignPdfNovo(certificado, entrada, saida, logo, nova_pagina, no_documento, assinaturas, anexo, anexo.ANX05_DT_ASSINATURA));
            // Type "C" marks a certificate signature. The key is stored only when it was required,
            // and NovaPagina reads the same counters the signing step used.
            new Anexos(usuario, senha).RegistrarAssinatura(cnpj, id_anexo, usuario, "C", exigirChave ? chave : "", dados, NovaPagina(anexo));
            if (exigirChave)
            {
                new ChaveAcessoUsuario(usuario, senha).AlterarStatus(cnpj, usuario, chave);
            }
            Concluir(cnpj, processo, anexo, "certificado digital");
        }

        public void AssinarChave(string cnpj, string processo, int id_anexo, string chave)
        {
            AnexosViewModel anexo = AnexoPendente(cnpj, processo, id_anexo);
            ChaveAcessoUsuarioViewModel chaveAcesso = ValidarChave(cnpj, chave);
            // Refused here, before any file is downloaded or changed.
            if (new Anexos(usuario, senha).CheckAssinaturaCertificado(cnpj, id_anexo))
            {
                throw new Exception("O anexo já tem assinatura com certificado digital, que a assinatura com chave de acesso invalidaria.");
            }
            Assinar(cnpj, anexo, (entrada, saida, logo, nova_pagina, no_documento, assinaturas) =>
                iTextClass.SignPdfChaveNovo(entrada, saida, logo, nova_pagina, no_documento, assinaturas,
                    new Usuarios(usuario, senha).GetUsuario(usuario), anexo, chaveAcesso, anexo.ANX05_DT_ASSINATURA));
            // Type "A" marks a key signature. No certificate data is stored.
            new Anexos(usuario, senha).RegistrarAssinatura(cnpj, id_anexo, usuario, "A", chave, "", NovaPagina(anexo));
            new ChaveAcessoUsuario(usuario, senha).AlterarStatus(cnpj, usuario, chave);
            Concluir(cnpj, processo, anexo, "chave de acesso");
        }

        /// <summary>
        /// O anexo da lista de pendentes do usuário no processo, com a data do seu registro.
        /// </summary>
        AnexosViewModel AnexoPendente(string cnpj, string processo, int id_anexo)
        {
            // Searching the user's pending list ensures that the id is pending for this user in
            // this process and company, not just that it exists.
            AnexosViewModel anexo = new Anexos(usuario, senha).GetAnexosSemAssinatura(cnpj, processo, usuario).Find(a => a.ANX_ID == id_anexo);
            if (anexo == null)
            {
                throw new Exception("O anexo " + id_anexo + " não está pendente de assinatura do usuário neste processo.");
            }
            // The date comes from a separate lookup by id and is set on the pending row, because
            // the signing functions receive the whole object.
            anexo.ANX_DATA = new Anexos(usuario, senha).GetAnexo(id_anexo).ANX_DATA;
            return anexo;
        }

        ChaveAcessoUsuarioViewModel ValidarChave(string cnpj, string chave)
        {
            ChaveAcessoUsuarioViewModel chaveAcesso = new ChaveAcessoUsuario(usuario, senha).GetChave(cnpj, usuario, chave);
            // All three conditions must hold: a user code, USU01_VALIDO "S" and USU01_STATUS
            // false. Both signing flows call AlterarStatus on the key after it is used.
            if (string.IsNullOrEmpty(chaveAcesso.USU_CODIGO) || chaveAcesso.USU01_VALIDO != "S" || chaveAcesso.USU01_STATUS)
            {
                throw new Exception("Chave de acesso inválida.");
            }
            return chaveAcesso;
        }

        /// <summary>
        /// Registra o movimento no processo e bloqueia o anexo quando nenhum outro assinante está pendente.
        /// </summary>
        void Concluir(string cnpj, string processo, AnexosViewModel anexo, string forma)
        {
            // The movement is recorded before the lock check, whether or not the attachment ends
            // up locked.
            new Movimento(usuario, senha).RegistrarMovimento(cnpj, processo, anexo.ANX_DESCRICAO, usuario);
            Console.WriteLine("Anexo " + anexo.ANX_ID + " assinado com " + forma + ".");
            // When no other key signature is pending, the attachment is locked. Here processo must
            // parse as an int.
            if (!new Anexos(usuario, senha).CheckAssinaturaChavePendente(cnpj, anexo.ANX_ID, usuario))
            {
                new Anexos(usuario, senha).BloquearAnexo(cnpj, int.Parse(processo), anexo.ANX_ID);
                Console.WriteLine("Anexo " + anexo.ANX_ID + " bloqueado: nenhum outro assinante pendente.");
            }
        }

        static bool NovaPagina(AnexosViewModel anexo)
        {
            // Example: NOVA_PAG "S" with ASSINATURAS "0" gives true, so only the first signer adds
            // a page. With "2", or with NOVA_PAG "N", it gives false.
            return anexo.NOVA_PAG == "S" && int.Parse(anexo.ASSINATURAS) == 0;
        }

        /// <summary>
        /// Baixa o arquivo do anexo, assina-o com a função dada e o envia de volta com a mesma chave.
        /// </summary>
        void Assinar(string cnpj, AnexosViewModel anexo, Action<string, string, byte[], bool, bool, int> assinar)
        {
            // A Guid file name keeps concurrent runs apart. The returned local path is used as the
            // input.
            string entrada = AmazonS3.DownloadFile(Guid.NewGuid() + ".pdf", anexo.ANX_ARQUIVO);
            // Example: "x.pdf" becomes "x_assinado.pdf". Every ".pdf" in the path is replaced.
            string saida = entrada.Replace(".pdf", "_assinado.pdf");
            try
            {
                // Arguments in order: company logo, new-page flag, in-document flag (true when
                // NOVA_PAG is not "S") and the current signature count.
                assinar(entrada, saida, new Empresas(usuario, senha).GetLogoEmpresa(cnpj), NovaPagina(anexo), anexo.NOVA_PAG != "S", int.Parse(anexo.ASSINATURAS));
                // Reached only when signing did not throw. The signed file replaces the original
                // under the same key.
                AmazonS3.UploadFile(saida, anexo.ANX_ARQUIVO);
            }
            finally
            {
                // Runs even after a failure. File.Delete does nothing for a file that does not
                // exist, such as an output that was never written.
                File.Delete(entrada);
                File.Delete(saida);
            }
        }
    }
}
