/*
 * Sends a PIN to the card and returns the card's answer as a string. Input that is empty or longer
 * than 4 characters is rejected locally with "6303" and never reaches the card. Otherwise each
 * character is prefixed with "0", the result is appended to a fixed command prefix, and the string
 * is run through ApduCommands.RunScript.
 */
using System.Collections.Generic;

namespace ZenvoZa
{
    class PinCheck
    {
        public string IsPinGood(string Pin)
        {
            // Pin must not be null: the comparison with "" is false for null, and then Pin.Length
            // throws.
            if(Pin == "" || Pin.Length>4)
            {
                return "6303";
            } else
            {
                char[] chars = Pin.ToCharArray();
                List<string> pinDigits = new List<string>();
                for (int i = 0; i < chars.Length; i++){
                    // Each character gets a leading "0", so the PIN "1234" is encoded as
                    // "01020304".
                    string str = "0" + chars[i].ToString();
                    pinDigits.Add(str);
                }
                string encodedPin = "";
                for (int i = 0; i < pinDigits.Count; i++)
                {
                    encodedPin += pinDigits[i];
                }
                ApduCommands apdu = new ApduCommands();

                string pinCom = "8811040004";

                pinCom += encodedPin;

                string result = apdu.RunScript(pinCom, 300);

                return result;
            }            
        }
    }
}
