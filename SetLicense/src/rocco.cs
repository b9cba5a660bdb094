/*
 * Encrypts a string with Triple DES under a key hashed from a passphrase, returning Base64 text,
 * and reverses that transform. Both methods derive the key identically, so TurtleOut recovers
 * TurtleIn's output only with the same Key string.
 */
using System;
using System.Windows.Forms;

namespace SetLicense
{
    class rocco
    {
        public static String TurtleIn(String Plaintext, String Key)
        {
            Byte[] Results;

            System.Security.Cryptography.TripleDESCryptoServiceProvider s1 = new System.Security.Cryptography.TripleDESCryptoServiceProvider();
          
            // MD5 hash is 16 bytes, used as a two-key 3DES key
            System.Security.Cryptography.MD5CryptoServiceProvider m1 = new System.Security.Cryptography.MD5CryptoServiceProvider();
  
            // ASCII encoding turns non-ASCII characters into '?', so passphrases differing only in
            // such characters give the same key.
            s1.Key = m1.ComputeHash(System.Text.Encoding.ASCII.GetBytes(Key));
            // ECB uses no IV, so TurtleOut needs only the key to reverse the output.
            s1.Mode = System.Security.Cryptography.CipherMode.ECB;
   
            // Create Encryption Object
            System.Security.Cryptography.ICryptoTransform e1 = s1.CreateEncryptor();

            // Convert                
            Results = System.Text.Encoding.ASCII.GetBytes(Plaintext);
      
            return Convert.ToBase64String(e1.TransformFinalBlock(Results, 0, Results.Length));
        }

        public static String TurtleOut(String base64Text, String Key)
        {
            Byte[] Results;

            System.Security.Cryptography.TripleDESCryptoServiceProvider s1 = new System.Security.Cryptography.TripleDESCryptoServiceProvider();

            // MD5 hash is 16 bytes, used as a two-key 3DES key
            System.Security.Cryptography.MD5CryptoServiceProvider m1 = new System.Security.Cryptography.MD5CryptoServiceProvider();

            s1.Key = m1.ComputeHash(System.Text.Encoding.ASCII.GetBytes(Key));
            s1.Mode = System.Security.Cryptography.CipherMode.ECB;

            // Create Decryption Object
            System.Security.Cryptography.ICryptoTransform d1 = s1.CreateDecryptor();

            // Malformed Base64 throws FormatException here; a wrong key usually fails the padding
            // check inside TransformFinalBlock.
            Results = Convert.FromBase64String(base64Text);           
            return System.Text.Encoding.ASCII.GetString(d1.TransformFinalBlock(Results, 0, Results.Length));
        }
    }
}
