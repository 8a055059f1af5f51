/*
 * Produces signed or stamped copies of PDF files and builds a text record of each certificate
 * signature. Two paths are available: a cryptographic path (SignPdf, SignPdfNovo) that adds a
 * detached CMS signature with an X509 certificate, and a stamp-only path (SignPdfChave,
 * SignPdfChaveNovo) that writes access-key details as page text. Each of these four methods reads
 * pdfFile, writes a new outPdfFile and deletes that output if an inner step fails. The certificate
 * methods and CertData return "serial|description|document number". That document number comes
 * from ExtractCN followed by ExtractCnpjCpfFromCN.
 */
using ZenmeZa.Servicos;
using ZenmeZa.ViewModel;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.X509;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ZenmeZa;

namespace ZenmeZa.Classes
{
    public static class iTextClass
    {
        /// <summary>
        /// Builds the same "serial|description|document number" record as the signing methods
        /// without touching any PDF. The time in the record is taken from the current clock, so it
        /// will not match the time of a signature made later.
        /// </summary>
        public static string CertData(X509Certificate2 x509, String chave_anexo)
        {
            string certificado = "";            
            try
            {
                // Throws NullReferenceException when the subject has no CN, because ExtractCN then
                // returns null and ExtractCnpjCpfFromCN calls Split on it.
                string cnpj_cpf = ExtractCnpjCpfFromCN(ExtractCN(x509.Subject));
                

                // The "zzz" part adds the UTC offset, so readers in other time zones can tell the
                // moment apart.
                string data = System.DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss zzz");
                System.Text.StringBuilder apariencia = new System.Text.StringBuilder();
                apariencia.Append("Assinado com certificado digital de ").Append("\n");
                apariencia.Append(ExtractCN(x509.Subject)).Append("\n");
                apariencia.Append("Data: ").Append(data).Append("\n");
                apariencia.Append("Chave Anexo: ").Append(chave_anexo);

                // Fields are joined with '|' while the description itself contains newlines.
                // Callers splitting the record must split on '|' only.
                certificado = x509.SerialNumber+"|"+apariencia.ToString()+"|"+ cnpj_cpf;
            }
            catch (CryptographicException e)
            {
                // Only CryptographicException is translated into this message. Any other
                // exception, such as the null CN case above, passes through unchanged.
                throw new Exception("Dados não puderam ser escritos com o certificado selecionado.");
            }

            return certificado;
        }

        /// <summary>
        /// Signs pdfFile with the certificate and writes the result to outPdfFile. When visualizar
        /// is true, it also stamps page numbers and puts a visible signature box on the last page.
        /// Otherwise the signature is invisible. It returns the same record format as CertData,
        /// using the appearance's signing time.
        /// </summary>
        public static string SignPdf(X509Certificate2 x509, String pdfFile, String outPdfFile, Boolean visualizar, String chave_anexo)
        {
            string certificado = "";
            try
            {
                // The output FileStream is opened with FileMode.Create, so an existing outPdfFile
                // is truncated before signing starts. outPdfFile must therefore differ from
                // pdfFile.
                PdfReader reader = new PdfReader(pdfFile);
                FileStream fout = new FileStream(outPdfFile, FileMode.Create);
                int numeropaginas = reader.NumberOfPages;
                // Fazendo a assinatura
                PdfStamper stamper = PdfStamper.CreateSignature(reader, fout, '\0', null, true);
                try
                {
                    X509CertificateParser parser = new X509CertificateParser();
                    // The chain passed to SignDetached holds only the signing certificate,
                    // converted to BouncyCastle form from its raw DER bytes. No intermediate or
                    // root certificates are added.
                    Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { parser.ReadCertificate(x509.RawData) };
                    // X509Certificate2Signature signs with the certificate's private key using
                    // SHA-256. The certificate must carry an accessible private key, or signing
                    // fails inside SignDetached.
                    iTextSharp.text.pdf.security.IExternalSignature pks = new iTextSharp.text.pdf.security.X509Certificate2Signature(x509, "SHA-256");
                    PdfSignatureAppearance appearance = stamper.SignatureAppearance;

                    string cnpj_cpf = ExtractCnpjCpfFromCN(ExtractCN(x509.Subject));
                    System.Text.StringBuilder apariencia = new System.Text.StringBuilder();                    

                    apariencia.Append("Assinado com certificado digital de ").Append("\n");
                    apariencia.Append(ExtractCN(x509.Subject)).Append("\n");
                    // SignDate is not set in this method. The printed date is whatever value the
                    // appearance already holds when read here.
                    apariencia.Append("Data: ").Append(appearance.SignDate.ToString("dd/MM/yyyy HH:mm:ss zzz")).Append("\n");
                    apariencia.Append("Chave Anexo: ").Append(chave_anexo);

                    // The record is built before signing is attempted. If signing throws, the
                    // catch below rethrows, so the value is never returned.
                    certificado = x509.SerialNumber + "|" + apariencia.ToString() + "|" + cnpj_cpf;

                    // With visualizar false, no page text or box is added, and SetVisibleSignature
                    // is never called. The signature is then created without a visible rectangle.
                    if (visualizar == true)
                    {
                        BaseFont bf = BaseFont.CreateFont(BaseFont.TIMES_ROMAN, BaseFont.CP1252, false);
                        // Page numbers are 1-based in iText, so the loop runs from 1 to
                        // NumberOfPages inclusive. For a 3-page file it stamps "Pág. 1/3" through
                        // "Pág. 3/3".
                        for (int pageNum = 1; pageNum <= numeropaginas; pageNum++)
                        {
                            PdfContentByte cb1 = stamper.GetOverContent(pageNum);
                            cb1.BeginText();
                            cb1.SetFontAndSize(bf, 6);
                            string informacao;
                            informacao = "Pág. " + pageNum + "/" + numeropaginas;
                            // Draws 6-point text at x=19, y=11, rotated 90 degrees so it reads
                            // upward along the left edge near the bottom corner.
                            cb1.ShowTextAligned(PdfContentByte.ALIGN_LEFT, informacao, 19, 11, 90);
                            cb1.EndText();
                        }
                        appearance.Layer2Text = apariencia.ToString();
                        // The field name counts the signatures already in the file. With two
                        // existing signatures the new field is "Assinatura_3". The box spans x
                        // 20–170 and y 10–40 on the last page.
                        appearance.SetVisibleSignature(new iTextSharp.text.Rectangle(20, 10, 170, 40), numeropaginas, "Assinatura_" + (reader.AcroFields.GetSignatureNames().Count + 1));
                    }
                        // Description rendering shows only Layer2Text inside the box, without a
                        // graphic or signer image.
                        appearance.Render = PdfSignatureAppearance.SignatureRender.Description;
                        // Adds a detached CMS signature without CRLs, OCSP or timestamp. The
                        // estimated size 0 lets iText reserve its default space. This call
                        // finishes writing the signed file.
                        MakeSignature.SignDetached(appearance, pks, chain, null, null, null, 0, CryptoStandard.Cms);
                }
                catch (Exception e)
                {
                    // The stamper is not closed, as that would try to finish the signature; the
                    // file is closed so that it can be deleted.
                    stamper = null;
                    fout.Close();
                    File.Delete(outPdfFile);
                    throw new Exception(e.Message);
                }
                finally
                {
                    // Runs after both success and failure. Closing the reader and file stream
                    // releases the input and output files.
                    if (reader != null)
                    {
                        reader.Close();
                    }
                    if (stamper != null)
                    {
                        stamper.Close();
                    }
                    if (fout != null)
                    {
                        fout.Close();
                    }                    
                }
            }
            catch (CryptographicException e)
            {
                // This handler only sees CryptographicException thrown outside the inner try. That
                // covers opening the reader, file or stamper. Errors inside the inner try arrive
                // already rewrapped as plain Exception.
                throw new Exception("Dados não puderam ser escritos com o certificado selecionado.");
            }

            return certificado;
        }

        /// <summary>
        /// Signs with a certificate like SignPdf and can add a new page at the end listing the
        /// attachment's date and key, with an optional logo and a QR code. The signature box goes
        /// either on the pages (no_documento) or as a numbered block on the last page. assinaturas
        /// is the number of signatures already placed, and it picks the block's vertical slot.
        /// dt_assinatura, when given, replaces the current time as the signing date.
        /// </summary>
        public static String SignPdfNovo(X509Certificate2 x509, String pdfFile, String outPdfFile, byte[] imagem, Boolean nova_pagina, Boolean no_documento, int assinaturas, AnexosViewModel anexo, DateTime? dt_assinatura = null)
        {
            string certificado = "";
            try
            {
                PdfReader reader = new PdfReader(pdfFile);
                FileStream fout = new FileStream(outPdfFile, FileMode.Create);
                int numeropaginas = reader.NumberOfPages;
                // Fazendo a assinatura
                PdfStamper stamper = PdfStamper.CreateSignature(reader, fout, '\0', null, true);

                BaseFont bf = BaseFont.CreateFont(BaseFont.TIMES_ROMAN, BaseFont.CP1252, false);

                //Calcular cabeçalho do documento
                Rectangle rect = reader.GetPageSize(1);
                // GetTop(50) is the page top minus 50. For an 842-point-high page, top_page is
                // 792. All header positions below are offsets from it.
                float top_page = rect.GetTop(50);//Realiza a troca da altura, já que o formato está invertido                
                float margem = 21;
                Image logo = null;

                try
                {
                    X509CertificateParser parser = new X509CertificateParser();
                    Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { parser.ReadCertificate(x509.RawData) };
                    iTextSharp.text.pdf.security.IExternalSignature pks = new iTextSharp.text.pdf.security.X509Certificate2Signature(x509, "SHA-256");
                    PdfSignatureAppearance appearance = stamper.SignatureAppearance;

                    // The chosen date feeds both the printed description and the record that is
                    // returned. This keeps the two consistent.
                    if (!dt_assinatura.HasValue)
                    {
                        appearance.SignDate = System.DateTime.Now;
                    }
                    else
                    {
                        appearance.SignDate = dt_assinatura.Value;
                    }

                    string cnpj_cpf = ExtractCnpjCpfFromCN(ExtractCN(x509.Subject));
                    System.Text.StringBuilder apariencia = new System.Text.StringBuilder();

                    apariencia.Append("Assinado com certificado digital de ").Append("\n");
                    apariencia.Append(ExtractCN(x509.Subject)).Append("\n");
                    apariencia.Append("Data: ").Append(appearance.SignDate.ToString("dd/MM/yyyy HH:mm:ss zzz")).Append("\n");
                    apariencia.Append("Chave Anexo: ").Append(anexo.ANX_CHAVE);

                    certificado = x509.SerialNumber + "|" + apariencia.ToString() + "|" + cnpj_cpf;

                    // The signature page is added before the signature field is placed. Both the
                    // page-number loop and the block placement therefore count it in
                    // numeropaginas.
                    if (nova_pagina == true)
                    {
                        if (imagem != null)
                        {
                            // The logo is placed at the left margin with its lower edge at
                            // top_page - 50 and scaled to 100×70. For a 792 top, it occupies y
                            // 742–812.
                            logo = Image.GetInstance(new MemoryStream(imagem));
                            logo.SetAbsolutePosition(margem, top_page - 50);
                            logo.ScaleAbsolute(100, 70);
                        }

                        // Incrementing first makes InsertPage put the new page after the last
                        // existing one. A 3-page file gets page 4, the same size as page 1.
                        numeropaginas++;
                        BaseColor custom = new BaseColor(97, 123, 149);
                        stamper.InsertPage(numeropaginas, rect);
                        PdfContentByte cb = stamper.GetOverContent(numeropaginas);                        

                        if (logo != null)
                        {
                            cb.AddImage(logo);
                        }
                        //----[Codigo qrcode]
                        Image image = new BarcodeQRCode(Constants.url_validation + "?txtChave=" + anexo.ANX_CHAVE, 100, 100, null).GetImage();
                        image.ScaleAbsolute(70f, 70f);
                        // Right-aligns the 70×70 QR code against the right margin. On a
                        // 595-point-wide page its left edge is 595 - 21 - 70 = 504.
                        image.SetAbsolutePosition(rect.Width - margem - 70, top_page - 50);
                        cb.AddImage(image);
                        cb.BeginText();
                        cb.SetFontAndSize(bf, 14);
                        // Text starts at x = 21 + 101 = 122, just right of the 100-point-wide logo
                        // that begins at x 21.
                        cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Página de assinaturas do Anexo", (margem + 101), top_page, 0);
                        cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Data do Anexo: " + anexo.ANX_DATA.ToString(), (margem + 101), top_page - 20, 0);
                        cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Chave do Anexo: " + anexo.ANX_CHAVE, (margem + 101), top_page - 40, 0);
                        cb.SetFontAndSize(bf, 10);
                        cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "O documento poderá ser validado no seguinte endereço: " + Constants.url_validation, margem, top_page - 60, 0);
                        cb.EndText();
                        cb.SetColorStroke(custom);
                        // The rule is drawn at page height minus 120. On an 842-point page that is
                        // y=722, below the validation address line at top_page - 60 = 732.
                        cb.MoveTo(margem, rect.Height - 50 - 70);
                        cb.LineTo(rect.Width - margem, rect.Height - 50 - 70);
                        cb.Stroke();
                    }

                    // In this branch every page, including an added signature page, gets a page
                    // number.
                    if (no_documento == true)
                    {
                        for (int pageNum = 1; pageNum <= numeropaginas; pageNum++)
                        {
                            PdfContentByte cb1 = stamper.GetOverContent(pageNum);
                            cb1.BeginText();
                            cb1.SetFontAndSize(bf, 6);
                            string informacao;
                            informacao = "Pág. " + pageNum + "/" + numeropaginas;
                            cb1.ShowTextAligned(PdfContentByte.ALIGN_LEFT, informacao, 19, 11, 90);
                            cb1.EndText();
                            appearance.Layer2Text = apariencia.ToString();
                            // SetVisibleSignature is called again on every pass with the same
                            // field name, one per signer, and a rectangle in the same place.
                            appearance.SetVisibleSignature(new iTextSharp.text.Rectangle(20, 10, 170, 40), pageNum, "Assinatura_" + (assinaturas + 1));
                        }
                    }
                    else
                    {                        
                        // Both branches of the conditional give assinaturas + 1. Zero previous
                        // signatures gives slot 1, and one gives slot 2. The slot also numbers the
                        // field name.
                        assinaturas = assinaturas == 0 ? 1 : ++assinaturas;                        
                        float yAssinatura;
                        float alturaBloco = 40;

                        // The first block starts 60 points below top_page, which clears the header
                        // and rule on the signature page.
                        yAssinatura = top_page - 60;
                        // Example with top_page 792: slot 1 gives y = 732 - 40 = 692, so the box
                        // spans y 652–692.
                        yAssinatura = yAssinatura - (assinaturas * alturaBloco); //pulando o bloco na pagina
                        if (assinaturas > 1)
                        {
                            // Extra gap grows with the slot. Slot 2 gives 732 - 80 - 20 = 632, and
                            // slot 3 gives 732 - 120 - 30 = 582.
                            yAssinatura = yAssinatura - (assinaturas * 10); //espaçamento entre bloco
                        }
                        String blockPageName = "Assinatura_" + assinaturas;

                        appearance.Layer2Font = new Font(Font.HELVETICA, 7f);//NEVER CHANGE THIS FONT
                        appearance.Layer2Text = apariencia.ToString();
                        // The block sits on the last page (the added one when nova_pagina is
                        // true), from x 21 to 290 and 40 points tall. Without an added page it
                        // lands at the same height on the document's own last page.
                        appearance.SetVisibleSignature(new iTextSharp.text.Rectangle(margem, yAssinatura - alturaBloco, 290, yAssinatura), numeropaginas, blockPageName);
                    }
                    appearance.Render = PdfSignatureAppearance.SignatureRender.Description;
                    // Finalises the signature exactly as in SignPdf: CMS, SHA-256, and a chain
                    // holding only the signer's certificate.
                    MakeSignature.SignDetached(appearance, pks, chain, null, null, null, 0, CryptoStandard.Cms);
                }
                catch (Exception e)
                {
                    // The stamper is not closed, as that would try to finish the signature; the
                    // file is closed so that it can be deleted.
                    stamper = null;
                    fout.Close();
                    File.Delete(outPdfFile);
                    throw new Exception(e.Message);
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }
                    if (stamper != null)
                    {
                        stamper.Close();
                    }
                    if (fout != null)
                    {
                        fout.Close();
                    }                    
                }
            }
            catch (CryptographicException e)
            {
                // Reached only for CryptographicException from opening the reader, output file or
                // stamper. Exceptions inside the inner try come here already wrapped as plain
                // Exception.
                throw new Exception("Dados não puderam ser escritos com o certificado selecionado.");
            }
            return certificado;
        }

        /// <summary>
        /// Marks a PDF as signed with an access key by writing the signer, key, date and attachment
        /// key as text at the bottom-left of every page. No cryptographic signature is added, and
        /// nothing is returned.
        /// </summary>
        public static void SignPdfChave(String pdfFile, String outPdfFile, String usuario, String nome, string chave, String data, String chave_anexo)
        {
            try
            {
                PdfReader reader = new PdfReader(pdfFile);
                FileStream fout = new FileStream(outPdfFile, FileMode.Create);
                int numeropaginas = reader.NumberOfPages;
                // Fazendo a assinatura
                try
                {
                    // The using block closes the stamper, which writes the finished output to
                    // fout. Without it the output file would be left incomplete.
                    using (PdfStamper stamper = new PdfStamper(reader, fout))
                    {
                        BaseFont bf = BaseFont.CreateFont(BaseFont.TIMES_ROMAN, BaseFont.CP1252, false);
                        for (int pageNum = 1; pageNum <= numeropaginas; pageNum++)
                        {
                            PdfContentByte cb = stamper.GetOverContent(pageNum);
                            cb.BeginText();
                            cb.SetFontAndSize(bf, 6);
                            string informacao;
                            informacao = "Pág. " + pageNum + "/" + numeropaginas;
                            cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, informacao, 19, 11, 90);
                            cb.SetFontAndSize(bf, 6);
                            // The five detail lines go upward from y=11 to y=39 in 7-point steps,
                            // so they fit in a 6-point font stack above the page corner.
                            cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Assinado com chave de acesso de ", 21, 39, 0);
                            cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, nome + " " + usuario, 21, 32, 0);
                            cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Chave de Acesso: " + chave, 21, 25, 0);
                            cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Data: " + data, 21, 18, 0);
                            cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Chave do Anexo: " + chave_anexo, 21, 11, 0);
                            cb.EndText();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Deletes the partial output, then rethrows only the message text, dropping
                    // the original exception type and stack.
                    File.Delete(outPdfFile);
                    throw new Exception(e.Message);
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }
                }
            }
            catch
            {
                // Replaces every failure, including the message rethrown by the inner catch, with
                // this single generic message.
                throw new Exception("Falha ao assinar arquivo.");
            }
        }

        /// <summary>
        /// Stamp-only counterpart of SignPdfNovo. It can add the same signature page with logo, QR
        /// code and header. It then writes the access-key details either in the corner of every
        /// page (no_documento) or as a text block in slot assinaturas+1 on the last page. When
        /// dt_assinatura is null, the printed date is the key's own USU01_DATA.
        /// </summary>
        public static void SignPdfChaveNovo(String pdfFile, String outPdfFile, byte[] imagem, Boolean nova_pagina, Boolean no_documento, int assinaturas, UsuariosViewModel usuario, AnexosViewModel anexo, ChaveAcessoUsuarioViewModel chave, DateTime? dt_assinatura = null)
        {
            try
            {
                PdfReader reader = new PdfReader(pdfFile);
                FileStream fout = new FileStream(outPdfFile, FileMode.Create);
                int numeropaginas = reader.NumberOfPages;
                // Fazendo a assinatura
                try
                {
                    // The stamper is opened in normal mode, not append mode. The whole document is
                    // rewritten rather than extended with an incremental update.
                    PdfStamper stamper = new PdfStamper(reader, fout);
                    try
                    {
                        BaseFont bf = BaseFont.CreateFont(BaseFont.TIMES_ROMAN, BaseFont.CP1252, false);

                        //Calcular cabeçalho do documento
                        Rectangle rect = reader.GetPageSize(1);

                        //Calculo do Layout
                        float top_page = rect.GetTop(50);//Realiza a troca da altura, já que o formato está invertido                        
                        float margem = 21;
                        Image logo = null;


                        if (nova_pagina == true)
                        {
                            if (imagem != null)
                            {
                                logo = Image.GetInstance(new MemoryStream(imagem));
                                logo.SetAbsolutePosition(margem, top_page - 50);
                                logo.ScaleAbsolute(100, 70);
                            }

                            // As in SignPdfNovo, the count is raised before InsertPage so the new
                            // page lands after the last one. Later loops include it.
                            numeropaginas++;
                            BaseColor custom = new BaseColor(97, 123, 149);
                            stamper.InsertPage(numeropaginas, rect);
                            PdfContentByte cb = stamper.GetOverContent(numeropaginas);

                            if (logo != null)
                            {
                                cb.AddImage(logo);
                            }
                            //----[Codigo qrcode]
                            Image image = new BarcodeQRCode(Constants.url_validation + "?txtChave=" + anexo.ANX_CHAVE, 100, 100, null).GetImage();
                            image.ScaleAbsolute(70f, 70f);
                            image.SetAbsolutePosition(rect.Width - margem - 70, top_page - 50);
                            cb.AddImage(image);
                            cb.BeginText();
                            cb.SetFontAndSize(bf, 14);
                            cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Página de assinaturas do Anexo", (margem + 101), top_page, 0);
                            cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Data do Anexo: " + anexo.ANX_DATA.ToString(), (margem + 101), top_page - 20, 0);
                            cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Chave do Anexo: " + anexo.ANX_CHAVE, (margem + 101), top_page - 40, 0);
                            cb.SetFontAndSize(bf, 10);
                            cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "O documento poderá ser validado no seguinte endereço: " + Constants.url_validation, margem, top_page - 60, 0);
                            cb.EndText();
                            cb.SetColorStroke(custom);
                            cb.MoveTo(margem, rect.Height - 50 - 70);
                            cb.LineTo(rect.Width - margem, rect.Height - 50 - 70);
                            cb.Stroke();
                        }

                        // Each page gets the page number plus the five 6-point detail lines at the
                        // same positions used by SignPdfChave.
                        if (no_documento == true)
                        {
                            for (int pageNum = 1; pageNum <= numeropaginas; pageNum++)
                            {
                                PdfContentByte cb = stamper.GetOverContent(pageNum);
                                cb.BeginText();
                                cb.SetFontAndSize(bf, 6);
                                string informacao;
                                informacao = "Pág. " + pageNum + "/" + numeropaginas;
                                cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, informacao, 19, 11, 90);
                                cb.SetFontAndSize(bf, 6);
                                cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Assinado com chave de acesso de ", 21, 39, 0);
                                cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, usuario.USU_NOME + " " + usuario.USU_CODIGO, 21, 32, 0);
                                cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Chave de Acesso: " + chave.USU01_CHAVE.ToString(), 21, 25, 0);

                                // With no date supplied, the access key's own stored date is shown
                                // instead of the current time.
                                if (!dt_assinatura.HasValue)
                                    cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Data da Assinatura: " + chave.USU01_DATA.ToString(), 21, 18, 0);
                                else
                                    cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Data da Assinatura: " + dt_assinatura.Value.ToString(), 21, 18, 0);

                                cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Chave do Anexo: " + anexo.ANX_CHAVE, 21, 11, 0);
                                cb.EndText();
                            }
                        }
                        else
                        {
                            // Same slot arithmetic as SignPdfNovo. Slot 1 starts 100 points below
                            // top_page, and each later slot moves further down by 40 points plus
                            // 10 per slot.
                            assinaturas = assinaturas == 0 ? 1 : ++assinaturas;
                            float yAssinatura;
                            float alturaBloco = 40;

                            yAssinatura = top_page - 60;
                            yAssinatura = yAssinatura - (assinaturas * alturaBloco); //pulando o bloco na pagina
                            if (assinaturas > 1)
                            {
                                yAssinatura = yAssinatura - (assinaturas * 10); //espaçamento entre bloco
                            }

                            PdfContentByte cb = stamper.GetOverContent(numeropaginas);
                            cb.BeginText();
                            cb.SetFontAndSize(bf, 10);
                            cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Assinado com chave de acesso de ", margem, yAssinatura, 0);
                            cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, usuario.USU_NOME + " " + usuario.USU_CODIGO, margem, yAssinatura - 10, 0);
                            cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Chave de Acesso: " + chave.USU01_CHAVE.ToString(), margem, yAssinatura - 20, 0);

                            if (!dt_assinatura.HasValue)
                                cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Data da Assinatura: " + chave.USU01_DATA.ToString(), margem, yAssinatura - 30, 0);
                            else
                                cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Data da Assinatura: " + dt_assinatura.ToString(), margem, yAssinatura - 30, 0);

                            cb.EndText();
                            // Page numbers are stamped after the block, over every page including
                            // an added signature page.
                            for (int pageNum = 1; pageNum <= numeropaginas; pageNum++)
                            {
                                PdfContentByte cb1 = stamper.GetOverContent(pageNum);
                                cb1.BeginText();
                                cb1.SetFontAndSize(bf, 6);
                                string informacao;
                                informacao = "Pág. " + pageNum + "/" + numeropaginas;
                                cb1.ShowTextAligned(PdfContentByte.ALIGN_LEFT, informacao, 19, 11, 90);
                                cb1.EndText();
                            }
                        }
                    }
                    finally
                    {
                        // The stamper is closed before the outer catch deletes the output, which
                        // releases the file so the delete can succeed.
                        stamper.Close();
                    }
                }
                catch (Exception e)
                {
                    // On any failure the partial output is removed, and the message is then
                    // replaced by the generic one in the outer catch.
                    File.Delete(outPdfFile);
                    throw new Exception(e.Message);
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }
                }
            }
            catch
            {
                // Every failure leaves the method as this one generic message.
                throw new Exception("Falha ao assinar arquivo.");
            }
        }

        /// <summary>
        /// Returns the value of the first CN component in a distinguished name, or null when none
        /// exists. For "CN=EXEMPLO:12345678901, O=ICP" it returns "EXEMPLO:12345678901".
        /// </summary>
        public static String ExtractCN(String dn)
        {
            // Splitting on ',' breaks values that themselves contain commas, since each piece is
            // then treated as a separate component.
            String[] Parts = dn.Split(',');
            foreach (String item in Parts)
            {
                String[] pair = item.Split('=');
                String key = pair[0].Trim().ToUpper();
                // A piece with no '=' makes pair[1] throw IndexOutOfRangeException. A value
                // containing '=' keeps only the text before its second '='.
                String value = pair[1].Trim();
                if (key == "CN")
                {
                    return value;
                }
            }
            // Callers pass this result straight to ExtractCnpjCpfFromCN, which throws on null.
            return null;
        }

        /// <summary>
        /// Returns the text after the colon in a CN such as "EXEMPLO:12345678901", here
        /// "12345678901". In any other case it returns an empty string.
        /// </summary>
        public static String ExtractCnpjCpfFromCN(String cn)
        {
            String[] Parts = cn.Split(':');

            // Exactly one colon is required. "A:B:C" splits into three parts and yields "", as
            // does a CN with no colon.
            if (Parts.Length == 2)
            {
                return Parts[1];
            }

            return "";
        }
    }
}
