/*
 * Builds an otpauth TOTP URI from the user, service and secret, encodes it as a QR code at error
 * correction level Q, and saves the rendered bitmap to the given file.
 */
using System.Security;
using System.Drawing;
using QRCoder;

namespace LxQRCoder
{
    public class AppQRCoder
    {
        
        public void GenQRCode(string userName, string serviceName, string strPlainText, string strFileName)
        {
            // The service name serves as both the label prefix and the issuer parameter, and the
            // values are joined as given.
            string strUri = "otpauth://totp/" + serviceName + ":" + userName + "?" + "secret=" + strPlainText + "&" + "issuer=" + serviceName;

            // The stacked using blocks dispose the generator, data, code and bitmap once the file
            // is saved.
            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
            using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(strUri, QRCodeGenerator.ECCLevel.Q))
            using (QRCode qrCode = new QRCode(qrCodeData))
            // Each QR module is drawn 20 pixels square.
            using (Bitmap qrCodeImage = qrCode.GetGraphic(20))
                qrCodeImage.Save(strFileName);
        }
    }
}
