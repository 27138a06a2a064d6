/*
 * Unpacks a serial number held two characters per 16-bit register into a character buffer and
 * returns it as a string.
 */
using System.Windows;
using System.Windows.Controls;

namespace Battery_Insider
{
    public class IDTab
    {
        public static bool deviceKnown = false;
        public static bool serialKnown = false;

        public char[] snBuffer = new char[20];

        public string GetSerialNumber(ushort[] rxBuffer)
        {
            uint snStartRegister = 4;

            for (int i = 0; i < 12; i++)
            {
                // Even i takes the low byte, odd i the high byte then advances: registers 4 to 9
                // give characters 0 to 11.
                if (i % 2 != 1)
                {
                    this.snBuffer[i] = (char)(rxBuffer[snStartRegister] & 0xFF);
                }
                else
                {
                    this.snBuffer[i] = (char) ((rxBuffer[snStartRegister] & 0xFF00) >> 8);
                    snStartRegister++;
                }
            }

            return string.Join("", this.snBuffer);
        }
    }
}
