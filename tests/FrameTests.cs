/*
 * Checks the CRC round trip of two frame formats: a Modbus read request built by
 * Modbus.BuildMessage, and a bootloader status frame whose CRC comes from ZalvatiaProtocol.GetCRC.
 * Each frame must pass its check and fail once a single byte changes.
 */
using System.Linq;
using Battery_Insider;
using Xunit;

namespace TinyAFE_Insider.Tests
{
    public class FrameTests
    {
        [Fact]
        public void ModbusPollFramePassesCrcCheckUntilAByteChanges()
        {
            CommunicationInterface noInterface = null;
            var modbus = new Modbus(ref noInterface);
            var frame = new byte[8];

            // Address 1, function 3, start 100 and count 25 give big-endian bytes 0,100 and 0,25,
            // and the last two bytes hold the CRC.
            modbus.BuildMessage(1, 3, 100, 25, ref frame);

            Assert.Equal(new byte[] { 1, 3, 0, 100, 0, 25 }, frame.Take(6));
            Assert.True(Modbus.CheckResponse(frame));
            frame[3] ^= 0x01;
            Assert.False(Modbus.CheckResponse(frame));
        }

        [Fact]
        public void BootloaderFrameCrcIsAcceptedUntilAByteChanges()
        {
            var frame = new byte[] { 1, 0x30, (byte)ZalvatiaProtocol.FirmwareCmdId.FW_CMD_ID_STATUS, 0, 0 };
            var crc = new byte[2];

            ZalvatiaProtocol.GetCRC(frame, ref crc);
            // The two CRC bytes go into the last two slots in the order GetCRC returns them.
            frame[3] = crc[0];
            frame[4] = crc[1];

            Assert.True(ZalvatiaProtocol.CheckResponseCRC(frame));
            frame[0] = 2;
            Assert.False(ZalvatiaProtocol.CheckResponseCRC(frame));
        }
    }
}
