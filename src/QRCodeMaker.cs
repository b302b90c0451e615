/*
 * Encodes a string as a QR code with QRCoder and returns the image as Base64 GIF bytes, without
 * any data-URI prefix.
 */
using QRCoder;
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace ZenvoZa
{
    public class QRCodeMaker
    {

        public string MakeQrCode(string Url)
        {
            QRCodeGenerator qrGenerator = new QRCodeGenerator();

            // ECC level L uses the least error correction, giving the smallest symbol for the
            // data.
            QRCodeData qrCodeData = qrGenerator.CreateQrCode(Url, QRCodeGenerator.ECCLevel.L);
            QRCode qrCode = new QRCode(qrCodeData);
            // Two pixels per module, black on white, with the quiet-zone border drawn.
            System.Drawing.Bitmap qrCodeImage = qrCode.GetGraphic(2, System.Drawing.Color.Black, System.Drawing.Color.White, true);

            byte[] blob;
            string ret;
            using (MemoryStream ms = new MemoryStream())
            {
                qrCodeImage.Save(ms, System.Drawing.Imaging.ImageFormat.Gif);
                blob = ms.ToArray();
            }
            ret = System.Convert.ToBase64String(blob);
            qrCodeImage.Dispose();
            qrCode.Dispose();
            qrCodeData.Dispose();
            qrGenerator.Dispose();

            return ret;
        }
    }
}
