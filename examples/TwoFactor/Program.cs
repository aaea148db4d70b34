/*
 * Makes a new TOTP secret and saves it as a QR code image for the user and service. It then
 * round-trips the secret through AppOTP.Encrypt and Decrypt under the given password and prints
 * the current code and whether IsTokenMatch accepts it.
 */
using System;
using GalriTro;
using LxQRCoder;

// TwoFactor <user> <service> <password> [qr.png]: a new TOTP secret, its QR code, and its current code.
class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.WriteLine("usage: TwoFactor.exe <user> <service> <password> [qr.png]");
            return 1;
        }
        // Without a fourth argument, the image goes to qr.png in the working directory.
        string strFileName = args.Length > 3 ? args[3] : "qr.png";
        string strSecret = AppOTP.GenerateTokenSecret();

        new AppQRCoder().GenQRCode(args[0], args[1], strSecret, strFileName);
        string strEncrypted = AppOTP.Encrypt(args[2], strSecret);
        string strDecrypted = AppOTP.Decrypt(args[2], strEncrypted);
        string strToken = AppOTP.GetTOTP(strDecrypted);

        Console.WriteLine("QR code:   " + strFileName);
        Console.WriteLine("Encrypted: " + strEncrypted);
        Console.WriteLine("Secret:    " + strDecrypted);
        Console.WriteLine("Code:      " + strToken);
        Console.WriteLine("Accepted:  " + AppOTP.IsTokenMatch(strDecrypted, strToken));
        return 0;
    }
}
