/*
 * Implements trial and activation checks. A short device id comes from the player library's unique
 * id. That id is hashed into an activation code, or combined with a run count to make a registry
 * value. The number of runs left is stored in the registry only in hashed form, and NumTriesLeft
 * recovers it by hashing each allowed count until one matches. DeductTries writes the next lower
 * count. A 7-character serial is checked through one digit that is derived from two others.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32;

using Alreno.Classes.Talmedor;

namespace Alreno.Classes.Constraint
{
    public static class Version
    {
        #region Device ID

        /*
         * Algo: 1. Get the device unique ID from the player library, using the device salt
         *      2. Fold each group of 5 bytes into one alphanumeric character
         *      => 4 character device id
         */
        public static string DeviceId
        {
            get
            {
                byte[] salt = System.Text.Encoding.ASCII.GetBytes(Constants.DEVICE_SALT);
                // A 20-byte buffer is exactly four groups of five bytes for the folding loop
                // below.
                byte[] deviceId = new byte[20];         //20 bytes is OK
                uint byteCount = (uint)deviceId.Length;
                TalmedorPlayerWrapper.GetDeviceUniqueID(salt, salt.Length, 1, deviceId, out byteCount);

                // convert to Base64Formating Options: No paddings
                int base64value,
                    newBase64Value;
                // For each of the four groups, the five bytes starting at i*5 are XORed together.
                // The result is reduced mod 62 and mapped as 0-9 to '0'-'9', 10-35 to 'A'-'Z' and
                // 36-61 to 'a'-'z'. For example, an XOR of 200 gives 200 % 62 = 14, which becomes
                // 'E'. Each result is written back to deviceId[i]. This never overwrites a byte
                // that a later group still needs, because group i reads from index 5i onward.
                for (int i = 0; i < 4; ++i)
                {
                    base64value = deviceId[i*5] ^
                                  deviceId[i*5+1] ^
                                  deviceId[i*5+2] ^
                                  deviceId[i*5+3] ^
                                  deviceId[i*5+4];

                    newBase64Value = base64value % (10 + 26 + 26);

                    if (newBase64Value < 10)
                    {
                        newBase64Value += (int)'0';
                    }
                    else if (newBase64Value < 10 + 26)
                    {
                        newBase64Value = newBase64Value - 10 + (int)'A';
                    }
                    else
                    {
                        newBase64Value = newBase64Value - 10 - 26 + (int)'a';
                    }
                    deviceId[i] = (byte)newBase64Value;
                }

                // convert to string form
                string idStr = System.Text.Encoding.ASCII.GetString(deviceId, 0, 4);
                return idStr;
            }
        }

        #endregion

        #region Verify from Registry

        public static string TalmedorVersion
        {
            get
            {
                // verify from registry
                RegistryKey apReg = Registry.LocalMachine.CreateSubKey(Constants.REGISTRY_SOFTWARE);
                apReg = apReg.CreateSubKey(Constants.REGISTRY_COMPANY);
                apReg = apReg.CreateSubKey(Constants.REGISTRY_APP_NAME);

                if (apReg != null)
                {
                    // read the stored version
                    string type = (string)apReg.GetValue(Constants.REGISTRY_VERSION);

                    // Returns an empty string both when the value is absent and when it is stored
                    // as an empty string.
                    if (type != null && !type.Equals(String.Empty))
                    {
                        return type;
                    }
                }
                return String.Empty;
            }

            set
            {
                // add at registry
                RegistryKey apReg = Registry.LocalMachine.CreateSubKey(Constants.REGISTRY_SOFTWARE);
                apReg = apReg.CreateSubKey(Constants.REGISTRY_COMPANY);
                apReg = apReg.CreateSubKey(Constants.REGISTRY_APP_NAME);

                if (apReg != null)
                {
                    apReg.SetValue(Constants.REGISTRY_VERSION, value);
                }
            }
        }
        #endregion

        #region Verify from serialCode
        public static int NumTriesLeft(string deviceId)
        {
            int regTries = 0,
                numTries = 0;

            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();

            // verify from registry
            RegistryKey apReg = Registry.LocalMachine.CreateSubKey(Constants.REGISTRY_SOFTWARE);
            apReg = apReg.CreateSubKey(Constants.REGISTRY_COMPANY);
            apReg = apReg.CreateSubKey(Constants.REGISTRY_APP_NAME);

            // read how many runs are left
            if (apReg.GetValue(Constants.REGISTRY_NUM_TRIES) != null &&
                apReg.GetValue(Constants.REGISTRY_NUM_TRIES) is System.Int32)
            {
                regTries = (Int32)apReg.GetValue(Constants.REGISTRY_NUM_TRIES);

                // When the stored DWORD equals 0x7ffffffe, it is replaced with the encoded
                // MAX_TRIES and 5 is returned.
                if (regTries == 0x7ffffffe)
                {
                    numTries = Constants.MAX_TRIES;    // 5 times
                    int regTriesTemp = NumTriesEncrypt(numTries, deviceId);

                    apReg.SetValue(Constants.REGISTRY_NUM_TRIES, regTriesTemp, RegistryValueKind.DWord);

                    return Constants.MAX_TRIES;
                }

                // Checks counts from 5 down to 1, encoding each one and comparing it with the
                // stored value. An encoded 0, a stored value that matches none of them, or a
                // missing or non-integer value all give 0.
                for (int i = Constants.MAX_TRIES; i > 0; --i)
                {
                    int regTriesTemp = NumTriesEncrypt(i, deviceId);
                    if (regTriesTemp == regTries)
                    {
                        return i;
                    }
                }
                return 0;
            }
            return 0;
        }

        public static void DeductTries(int currentTries)
        {
            // add at registry
            RegistryKey apReg = Registry.LocalMachine.CreateSubKey(Constants.REGISTRY_SOFTWARE);
            apReg = apReg.CreateSubKey(Constants.REGISTRY_COMPANY);
            apReg = apReg.CreateSubKey(Constants.REGISTRY_APP_NAME);

            // For example, currentTries 5 stores the encoding of 4. The device id is computed
            // again here rather than passed in.
            int numTries = currentTries - 1;
            int regTries = NumTriesEncrypt(numTries, DeviceId);

            apReg.SetValue(Constants.REGISTRY_NUM_TRIES, regTries, RegistryValueKind.DWord);
        }

        unsafe private static int NumTriesEncrypt(int regTries, string deviceId)
        {
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();

            // The input is the ASCII device id followed by one byte holding the low 8 bits of the
            // count.
            byte[] encryptArray = new byte[deviceId.Length + 1];
            System.Text.Encoding.ASCII.GetBytes(deviceId, 0, deviceId.Length, encryptArray, 0);

            encryptArray[deviceId.Length] = (byte)(regTries);

            // convert the 16byte md5 hash to 4byte int key by XORing together 
            byte[] byteArray = md5.ComputeHash(encryptArray);
            int encryptInt = 0x00000000;     //4byte int
            fixed (byte* ptr = byteArray)
            {
                // The 16-byte hash is read as four 32-bit ints at offsets 0, 4, 8 and 12, in
                // platform byte order, and they are XORed together. The bound 16 - 3 = 13 stops
                // the loop after offset 12.
                for (var i = 0; i < byteArray.Length - (4 - 1); i += 4)
                {
                    encryptInt = encryptInt ^ (*(Int32*)(ptr + i));
                }
            }

            return encryptInt;
        }
        #endregion

        #region MD5Encrypt
        // encrypt the device ID to get the activation code
        public static string MD5Encrypt(string deviceId)
        {
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();

            try
            {
                // The first hash is Base64-encoded and appended to the id along with MD5_SALT. The
                // whole string is then hashed again.
                byte[] saltArray = md5.ComputeHash(Encoding.Default.GetBytes(deviceId), 0, deviceId.Length);
                deviceId = deviceId + Convert.ToBase64String(saltArray) + Constants.MD5_SALT;

                byte[] addSaltArray = md5.ComputeHash(Encoding.Default.GetBytes(deviceId), 0, deviceId.Length);

                // convert to Base64Formating Options: No paddings
                int base64value,
                    newBase64Value;
                // Eight byte pairs (2i, 2i+1) are XORed and mapped to the same 62-character
                // alphabet as DeviceId, giving an 8-character code. Writing to index i is safe
                // because pair i reads from index 2i onward.
                for (int i = 0; i < 8; ++i)
                {
                    base64value = addSaltArray[i * 2] ^ addSaltArray[i * 2 + 1];

                    newBase64Value = base64value % (10 + 26 + 26);

                    if (newBase64Value < 10)
                    {
                        newBase64Value += (int)'0';
                    }
                    else if (newBase64Value < 10 + 26)
                    {
                        newBase64Value = newBase64Value - 10 + (int)'A';
                    }
                    else
                    {
                        newBase64Value = newBase64Value - 10 - 26 + (int)'a';
                    }
                    addSaltArray[i] = (byte)newBase64Value;
                }

                // convert to string form
                return System.Text.Encoding.ASCII.GetString(addSaltArray, 0, 8);
            }
            finally
            {
                // Runs even when hashing throws, so the MD5 object is always cleared.
                md5.Clear();
            }
        }
        #endregion

        /// <summary>
        /// Returns true only for a 7-character serial whose character 6 matches a check digit
        /// computed from characters 2 and 5. Characters 0, 1, 3 and 4 are not examined.
        /// </summary>
        public static bool Encrypt(string serialCode)
        {
            int len = serialCode.Length;
            if (len != 7)
            {
                return false;
            }

            /*************************************************/
            int c1 = serialCode[2];
            int c2 = serialCode[5];
            int c3 = serialCode[6];
            // Digits map to 0-9 and other characters map to 10 + (c - 'a'), so lowercase 'a'-'f'
            // give 10-15.
            if (c1 >= '0' && c1 <= '9')
            {
                c1 -= '0';
            }
            else
            {
                c1 = 10 + (int)c1 - (int)'a';
            }

            if (c2 >= '0' && c2 <= '9')
            {
                c2 -= '0';
            }
            else
            {
                c2 = 10 + (int)c2 - (int)'a';
            }

            if (c3 >= '0' && c3 <= '9')
            {
                c3 -= '0';
            }
            else
            {
                c3 = 10 + (int)c3 - (int)'a';
            }
            /*************************************************/

            int encryptChar = (c1 + c2 + 1) & (0xf);
            int checkCode = 0;
            for (int i = 3; i >= 0; --i)
            {
                int bit = encryptChar;
                bit = (bit >> (3 - i)) & 0x01;
                checkCode |= (bit << i);
            }

            if (checkCode != (c3 & 0xf))
            {
                return false;
            }

            return true;
        }
    }
}
