namespace ZenvoZa
{
	using QRCoder;
	using System;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.IO;
	using System.Linq;

	public class QRCodeMaker
	{
		public string MakeQrCode(string Url)
		{
			QRCodeGenerator qrGenerator = new QRCodeGenerator();
			QRCodeData qrCodeData = qrGenerator.CreateQrCode(Url, QRCodeGenerator.ECCLevel.L);
			QRCode qrCode = new QRCode(qrCodeData);
			Bitmap qrCodeImage = qrCode.GetGraphic(2,Color.Black,Color.White,true);
			Byte[] imageBytes;
			using (MemoryStream ms = new MemoryStream())
			{
				qrCodeImage.Save(ms, ImageFormat.Gif);
				imageBytes = ms.ToArray();
			}
			string base64String = Convert.ToBase64String(imageBytes);
			return base64String;
		}
	}
}
