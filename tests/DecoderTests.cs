/*
 * Checks how raw register arrays are decoded: LiveDataTab.FillData must yield sixteen cell
 * voltages, two signed temperatures, a 32-bit module voltage and two state bytes.
 * IDTab.GetSerialNumber must read the serial as characters taken low byte first.
 */
using Battery_Insider;
using Xunit;

namespace TinyAFE_Insider.Tests
{
    public class DecoderTests
    {
        [Fact]
        public void LiveDataRegistersAreDecoded()
        {
            var registers = new ushort[40];
            for (int cell = 0; cell < 16; cell++)
            {
                registers[cell] = (ushort)(3300 + cell);
            }
            // -105 is stored as its 16-bit pattern 0xFF97 and must come back as a signed short.
            registers[16] = unchecked((ushort)(short)-105);
            registers[17] = 250;
            // With register 22 this gives 0x00011170 = 70000, so the lower index holds the low
            // word.
            registers[21] = 0x1170;     // 70000 mV, low word
            registers[22] = 0x0001;     // high word
            registers[23] = 0x0581;     // IO state 0x05, module state 0x81

            var liveData = new LiveDataTab();
            liveData.FillData(registers, true);

            Assert.Equal(3300, liveData.cellVoltages[0]);
            Assert.Equal(3315, liveData.cellVoltages[15]);
            Assert.Equal(new short[] { -105, 250 }, liveData.cellTemp);
            Assert.Equal(70000u, liveData.moduleVoltage);
            // Module state is the low byte of register 23, and IO state is its high byte.
            Assert.Equal(0x81, liveData.moduleState);
            Assert.Equal(0x05, liveData.ioState);
        }

        [Fact]
        public void SerialNumberIsReadLowByteFirstFromRegistersFourToNine()
        {
            var registers = new ushort[10];
            // Index 3 holds 'X' filler, so an X in the result would mean reading started one
            // register too early.
            registers[3] = 'X' | ('X' << 8);
            for (int i = 0; i < 6; i++)
            {
                // Index 4 packs 'A' low and 'B' high, index 5 packs 'C' and 'D', and so on up to
                // 'K' and 'L' at index 9.
                registers[4 + i] = (ushort)(('A' + 2 * i) | (('B' + 2 * i) << 8));
            }

            string serial = new IDTab().GetSerialNumber(registers);

            Assert.Equal("ABCDEFGHIJKL", serial.Substring(0, 12));
        }
    }
}
