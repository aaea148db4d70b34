/*
 * Checks the one-time-password helpers and the QR generator. A generated QR image is decoded back
 * to its otpauth URI. Secrets must be 20 random bytes in Base32, and TOTP codes must be six digits
 * that verify. Salted hashes must differ per call yet match their text, and encryption must
 * round-trip only with its password.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using GalriTro;
using LxQRCoder;
using OtpNet;
using Xunit;

public class OtpQrTests
{
    [Fact]
    public void GenQRCodeWritesTheOtpauthUri()
    {
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        new AppQRCoder().GenQRCode("maria", "Beltaro", "JBFHX9CSUMMI2IFV", file);

        using (var bitmap = new Bitmap(file))
            Assert.Equal("otpauth://totp/Beltaro:maria?secret=JBFHX9CSUMMI2IFV&issuer=Beltaro", new ZXing.BarcodeReader().Decode(bitmap).Text);
    }

    [Fact]
    public void GenerateTokenSecretGivesTwentyRandomBytesOrTheirHash()
    {
        string secret = AppOTP.GenerateTokenSecret();
        Assert.Equal(20, Base32Encoding.ToBytes(secret).Length);
        Assert.NotEqual(secret, AppOTP.GenerateTokenSecret());
        // Passing true returns a hash instead of the secret; "$2" is the bcrypt prefix.
        Assert.StartsWith("$2", AppOTP.GenerateTokenSecret(true));
    }

    [Fact]
    public void TheCurrentCodeMatchesAndAnotherDoesNot()
    {
        string secret = AppOTP.GenerateTokenSecret();
        string token = AppOTP.GetTOTP(secret);

        Assert.Matches("^[0-9]{6}$", token);
        Assert.True(AppOTP.IsTokenMatch(secret, token));
        // Adding 500000 modulo 1000000 always gives a different six-digit code. For example,
        // 123456 becomes 623456 and 654321 wraps to 154321.
        Assert.False(AppOTP.IsTokenMatch(secret, ((int.Parse(token) + 500000) % 1000000).ToString("000000")));
    }

    [Fact]
    public void SaltedHashMatchesOnlyItsText()
    {
        string hash = AppOTP.SaltedHash("senha");

        Assert.True(AppOTP.IsMatch("senha", hash));
        Assert.False(AppOTP.IsMatch("Senha", hash));
        // Hashing the same text twice gives different results because each call uses a fresh salt.
        Assert.NotEqual(hash, AppOTP.SaltedHash("senha"));
    }

    [Fact]
    public void DecryptGivesBackWhatEncryptHidOnlyWithItsPassword()
    {
        string encrypted = AppOTP.Encrypt("chave", "JBFHX9CSUMMI2IFV");
        Assert.Equal("JBFHX9CSUMMI2IFV", AppOTP.Decrypt("chave", encrypted));

        string wrong = null;
        // A wrong password may throw CryptographicException or return other text. Either way
        // passes, as long as the original secret does not come back.
        try { wrong = AppOTP.Decrypt("outra", encrypted); } catch (CryptographicException) { }
        Assert.NotEqual("JBFHX9CSUMMI2IFV", wrong);
    }
}
