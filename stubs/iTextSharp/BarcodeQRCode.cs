// Stand-in for iTextSharp 5's BarcodeQRCode, which the served port (iTextSharp.LGPLv2.Core)
// lacks: only what iTextClass calls. QRCoder draws the code as PNG and iText reads that image.
using QRCoder;

namespace iTextSharp.text.pdf
{
    public class BarcodeQRCode
    {
        private readonly string conteudo;
        private readonly int largura;

        public BarcodeQRCode(string content, int width, int height, object hints)
        {
            conteudo = content;
            largura = width;
        }

        public Image GetImage()
        {
            using (var gerador = new QRCodeGenerator())
            using (var dados = gerador.CreateQrCode(conteudo, QRCodeGenerator.ECCLevel.L))
            {
                int pixelsPorModulo = System.Math.Max(1, largura / dados.ModuleMatrix.Count);
                return Image.GetInstance(new PngByteQRCode(dados).GetGraphic(pixelsPorModulo));
            }
        }
    }
}
