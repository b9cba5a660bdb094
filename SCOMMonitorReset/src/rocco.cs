using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.Configuration;
using System.Threading;
using System.Globalization;

namespace SCOMMonitorReset
{
    /// <summary>
    /// Encrypts and decrypts strings with a key, and allows monitoring when a bypass number is set
    /// or the 30-day registry schedule has not run out.
    /// </summary>
    public class rocco
    {
        /// <summary>
        /// 
        /// TurtleIn & TurtleOut
        /// Give us a Plaintext string and Key and this function will encrypt/decrypt string 
        ///  
        /// Send in text and a key to encrypt, return base64 encrypted text.  returns encrypted text 
        /// </summary>
        /// <param name="Plaintext"></param>
        /// <param name="Key"></param>
        /// <returns></returns>

        //Encrypt Da Text - aka "TurtleIn"
        public static string TurtleIn(string Plaintext, string Key)
        {
            byte[] keyArray;
            // The output is padded to whole 8-byte blocks, so 10 characters give 16 bytes, which
            // is 24 Base64 characters.
            byte[] Arr_Plaintext = new byte[0];

            //First we must create a MD5 Encoder.
            TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
            MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();

            // The 16-byte MD5 digest serves as a two-key TripleDES key, and TurtleOut must derive
            // it the same way. Non-ASCII characters become '?' before hashing.
            keyArray = hashmd5.ComputeHash(Encoding.ASCII.GetBytes(Key));

            //set as our key and return key.
            des.Key = keyArray;
            //Then set our cipher mode.
            des.Mode = CipherMode.ECB;

            //Now we must encrypt the bytes we have and return encrypted string.
            ICryptoTransform ct = des.CreateEncryptor();

            //Get bytes of plaintext string
            Arr_Plaintext = System.Text.Encoding.ASCII.GetBytes(Plaintext);
            
            //return Base64 encoded string
            return Convert.ToBase64String(ct.TransformFinalBlock(Arr_Plaintext, 0, Arr_Plaintext.Length));

        }
        //Decrypt Da Text - or "TurtleOut"	

        public static string TurtleOut(string base64Text, string Key)
        {
            byte[] keyArray;
            byte[] Arr_base64Text = new byte[0];
            //first we must get a MD5 hash key to decrypt text.
            TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
            // The key and the mode must match TurtleIn exactly, or decryption fails.
            MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();

            //get the key
            keyArray = hashmd5.ComputeHash(Encoding.ASCII.GetBytes(Key));
            //set our key and return key.
            des.Key = keyArray;

            //set our cipher.
            des.Mode = CipherMode.ECB;

            //create the needed decryptor
            ICryptoTransform ct = des.CreateDecryptor();

            //convert the base64 encrypted text to bytes
            Arr_base64Text = Convert.FromBase64String(base64Text);
 
            //return decrypted text string of the converted bytes with the key.  
            return Encoding.ASCII.GetString(ct.TransformFinalBlock(Arr_base64Text, 0, Arr_base64Text.Length));

        }

        //checks the surface setting, else the schedule timespan - if over 30 days returns false.

        public static bool TurtlePower()
        {
            // set culture to avoid complex formatting character issues
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

            bool power = false;
            string surface = ConfigurationManager.AppSettings["surface"];

            int i = 0;
            
            // A missing or empty setting leaves i at 0, which is outside the bypass range, so the
            // schedule decides. A decrypted value that is not an integer throws. An in-range value
            // skips the registry read entirely.
            if (!string.IsNullOrEmpty(surface))
            {
                //decrypt the surface cowabunga number
                i = Convert.ToInt32(TurtleOut(surface, "<SURFACE_KEY>"));
            }
            
            //check for bypass (between 100 and 8000) or check the schedule
            if ((i >= 100 && i <= 8000) || CheckTurtlePower())
            {
                power = true;
            }

            return power;
        }
        //registry functions for authorizing monitoring

        //check timespan
        public static bool CheckTurtlePower()
        {
            bool power = true;

            // 32 bit hive
            RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            // This is null if Cowabunga never created the key, and the next line then throws.
            RegistryKey regKey = localKey.OpenSubKey("Software\\SCOMMonitorReset", true);
            //GET VALUE
            DateTime myDate = Convert.ToDateTime(TurtleOut(regKey.GetValue("Schedule", true).ToString(), "<SCHEDULE_KEY>"));

            // compare and return true if still in schedule (days since last date at most 30)
            TimeSpan ts = DateTime.Now - myDate;
            // Convert.ToInt32 rounds to the nearest whole number, so 30.4 days counts as 30 and
            // passes, while 30.6 counts as 31 and fails. A future date gives negative days and
            // passes.
            if (Convert.ToInt32(ts.TotalDays) > 30)
            {
                power = false;
            }

            return power;

        }

        /// <summary>
        /// Each call restarts the 30-day window from now.
        /// </summary>
        public static void Cowabunga()
        {
            // sets a registry key for turtlepower holding the encrypted current date

            string keyName = @"Software\SCOMMonitorReset";
            string valueName = "Schedule";
            // The date is written in the current culture but parsed back under the en-US culture
            // that TurtlePower sets, so it only round-trips if written under a compatible culture.
            string base64DateTime = TurtleIn(DateTime.Now.ToString(), "<SCHEDULE_KEY>");


            // 32 bit hive
            RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            // This opens the key or creates it, which needs write access to HKLM. It uses the same
            // 32-bit view as CheckTurtlePower so both see the same value.
            RegistryKey regKey = localKey.CreateSubKey(keyName);

            //CREATE/SET VALUE
            regKey.SetValue(valueName, base64DateTime);

            //CLOSE KEY
            regKey.Close();
        }
    }
}
