/*
 * Encrypts and decrypts byte arrays with AES in CBC mode with PKCS7 padding. Encrypt and Decrypt
 * each build an identically configured cipher from the fixed key and IV, so a buffer encrypted
 * here decrypts here to the same bytes.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace StudioRuntimes.Utilities
{
  class CryptoHelper
  {
    internal static byte[] Encrypt(byte[] buffer)
    {
      using (Aes cipher = CreateCipher())
      {
        using (ICryptoTransform encryptor = cipher.CreateEncryptor())
        {
          // With PKCS7 padding, the output grows to the next multiple of the 16-byte block; a
          // 20-byte input gives 32 bytes.
          return encryptor.TransformFinalBlock(buffer, 0, buffer.Length);
        }
      }
    }

    internal static byte[] Decrypt(byte[] encryptedBytes)
    {
      using (Aes cipher = CreateCipher())
      {
        using (ICryptoTransform decryptor = cipher.CreateDecryptor())
        {
          return decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
        }
      }
    }

    private static Aes CreateCipher()
    {
      Aes cipher = Aes.Create();
      // Mode, padding, key and IV must be identical for both directions, or decryption fails or
      // returns garbage.
      cipher.Mode = CipherMode.CBC;
      cipher.Padding = PaddingMode.PKCS7;
      cipher.Key = GetKey();
      cipher.IV = GetIV();

      return cipher;
    }

    private static byte[] GetKey()
    {
      return Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");
    }

    private static byte[] GetIV()
    {
      return Encoding.ASCII.GetBytes("0000000000000000");
    }
  }
}
