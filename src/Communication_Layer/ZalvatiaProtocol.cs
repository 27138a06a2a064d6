/*
 * Drives a firmware update exchange with the device through a shared CommunicationInterface. Every
 * frame starts with the address and the fixed byte 0x30, then a FirmwareCmdId, and ends with a
 * CRC-16 written low byte first. The public Send methods fix each command's frame size and payload
 * and pass them to SendFirmwareCommand, which only transmits. The device's acknowledgement is
 * fetched separately with GetFirmwareCmdStatus, which checks a 9-byte status reply against the
 * command id and pack info the caller last sent. zalvatiaStatus keeps the last outcome text.
 */
using System;
using System.Linq;

namespace Battery_Insider
{
    class ZalvatiaProtocol
    {
        /// <summary>
        /// Each value goes out as the third byte of a frame.
        /// </summary>
        public enum FirmwareCmdId : byte
        {
            FW_CMD_ID_REQUEST = 0x00, /** Request to update firmware */
            FW_CMD_ID_HEADER = 0x01, /** Firmware update header */
            FW_CMD_ID_DATA1 = 0x02, /** Firmware update data type 1 */
            FW_CMD_ID_DATA2 = 0x03, /** Firmware update data type 2 */
            FW_CMD_ID_FOOTER = 0x04, /** Firmware update footer */
            FW_CMD_ID_ERROR = 0x05, /** Firmware error notification */
            FW_CMD_ID_STATUS = 0x06, /** Firmware update status query */
            FW_CMD_ID_INFO = 0x07, /** Firmware Info command */
            FW_CMD_ID_RST = 0x08,
        }

        public string zalvatiaStatus;
        CommunicationInterface bmsInterface;

        public ZalvatiaProtocol(ref CommunicationInterface intfc)
        {
            bmsInterface = intfc;
        }
        ~ZalvatiaProtocol()
        {
        }

        /// <summary>
        /// Uses the same CRC-16 as the other protocol classes: every byte but the last two, with
        /// the low byte stored in CRC[0].
        /// </summary>
        public static void GetCRC(byte[] message, ref byte[] CRC)
        {
            ushort CRCFull = 0xFFFF;
            byte CRCHigh = 0xFF, CRCLow = 0xFF;
            char CRCLSB;
            for (int i = 0; i < (message.Length - 2); i++)
            {
                CRCFull ^= (ushort)message[i];

                for (int j = 0; j < 8; j++)
                {
                    CRCLSB = (char)(CRCFull & 0x0001);
                    CRCFull >>= 1;

                    if (CRCLSB == 1)
                        CRCFull ^= 0xA001;
                }
            }
            CRC[1] = CRCHigh = (byte)((CRCFull >> 8) & 0xFF);
            CRC[0] = CRCLow = (byte)(CRCFull & 0xFF);
        }

        public static bool CheckResponseCRC(byte[] response)
        {
            byte[] CRC = new byte[2];
            GetCRC(response, ref CRC);

            if ((CRC[0] == response[response.Length - 2]) && (CRC[1] == response[response.Length - 1]))
                return true;
            else
                return false;
        }

        /// <summary>
        /// msgSize is the whole frame length, including both CRC bytes. A nonzero packInfo is
        /// written low byte first at indices 3 and 4 and moves the data to start at 5. A zero
        /// packInfo counts as absent, and the data then starts at 3. data must hold at least
        /// dataSize bytes, and the frame must fit them.
        /// </summary>
        private bool SendFirmwareCommand(byte address, byte cmdId, byte msgSize, byte[] data, byte dataSize, ushort packInfo)
        {
            byte[] CRC = new byte[2];

            if (bmsInterface.IsOpen)
            {
                if ((bmsInterface.DiscardOutBuffer() == CommunicationInterface.E_operationStatus.IOException) || (bmsInterface.DiscardInBuffer() == CommunicationInterface.E_operationStatus.IOException))
                    return false;

                byte[] writeMessageArray = new byte[msgSize];

                writeMessageArray[0] = address;
                writeMessageArray[1] = (byte)0x30;

                writeMessageArray[2] = cmdId;

                if (packInfo != 0)
                {
                    writeMessageArray[3] = (byte)(packInfo & 0xFF);
                    writeMessageArray[4] = (byte)((packInfo >> 8) & 0xFF);
                }

                if (data != null)
                {
                    for (int i = 0; i < dataSize; i++)
                    {
                        if (packInfo != 0)
                            writeMessageArray[5 + i] = data[i];
                        else
                            writeMessageArray[3 + i] = data[i];
                    }
                }

                GetCRC(writeMessageArray, ref CRC);

                writeMessageArray[writeMessageArray.Length - 2] = CRC[0];
                writeMessageArray[writeMessageArray.Length - 1] = CRC[1];

                try
                {
                    if (bmsInterface.SendData(writeMessageArray, writeMessageArray.Length) == CommunicationInterface.E_operationStatus.IOException)
                        return false;
                }
                catch (Exception ex)
                {
                    zalvatiaStatus = "Error in read event: " + ex.Message;
                    return false;
                }

                return true;
            }
            else
            {
                zalvatiaStatus = "Serial port not open";
                return false;
            }
        }

        public bool SendFirmwareRequest(byte address)
        {
            // 5 bytes: address, 0x30, command 0x00 and the CRC.
            return SendFirmwareCommand(address, (byte)FirmwareCmdId.FW_CMD_ID_REQUEST, 5, null, 0, 0);
        }

        /// <summary>
        /// Sends a 5-byte status query and reads exactly 9 reply bytes, with no length correction.
        /// If CheckFirmwareCmdResponse fails, zalvatiaStatus says "CRC error" whichever of its
        /// checks failed.
        /// </summary>
        public bool GetFirmwareCmdStatus(byte address, byte lastCmdTypeId, ushort lastCmdTypeInfo, ref byte status)
        {
            byte regCmd = (byte)FirmwareCmdId.FW_CMD_ID_STATUS;
            byte[] CRC = new byte[2];

            if (bmsInterface.IsOpen)
            {
                if ((bmsInterface.DiscardOutBuffer() == CommunicationInterface.E_operationStatus.IOException) || (bmsInterface.DiscardInBuffer() == CommunicationInterface.E_operationStatus.IOException))
                    return false;

                byte[] writeMessageArray = new byte[5];
                byte[] response = new byte[9];

                writeMessageArray[0] = address;
                writeMessageArray[1] = (byte)0x30;
                writeMessageArray[2] = regCmd;

                GetCRC(writeMessageArray, ref CRC);

                writeMessageArray[writeMessageArray.Length - 2] = CRC[0];
                writeMessageArray[writeMessageArray.Length - 1] = CRC[1];

                try
                {
                    if (bmsInterface.SendData(writeMessageArray, writeMessageArray.Length) == CommunicationInterface.E_operationStatus.IOException)
                        return false;

                    if (!GetFirmwareCmdResponse(ref response))
                    {
                        zalvatiaStatus = "No response from BMS: ";
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    zalvatiaStatus = "Error in read event: " + ex.Message;
                    return false;
                }

                if (CheckFirmwareCmdResponse(response, lastCmdTypeId, lastCmdTypeInfo, ref status))
                {
                    zalvatiaStatus = "Write successful";
                    return true;
                }
                else
                {
                    zalvatiaStatus = "CRC error";
                    return false;
                }
            }
            else
            {
                zalvatiaStatus = "Serial port not open";
                return false;
            }
        }

        private bool GetFirmwareCmdResponse(ref byte[] response)
        {
            CommunicationInterface.E_operationStatus statusRead = CommunicationInterface.E_operationStatus.NotSet;

            for (int resIter = 0; resIter < response.Length; ++resIter)
            {
                statusRead = bmsInterface.ReadByte(ref response[resIter]);
                if (statusRead == CommunicationInterface.E_operationStatus.PortClosed || statusRead == CommunicationInterface.E_operationStatus.Timeout || statusRead == CommunicationInterface.E_operationStatus.TimeoutsCountReached || statusRead == CommunicationInterface.E_operationStatus.IOException)
                {
                    return false;
                }
            }

            return true;
        }

        private bool CheckFirmwareCmdResponse(byte[] response, byte lastCmdTypeId, ushort lastCmdTypeInfo, ref byte status)
        {
            byte[] CRC = new byte[2];
            // Bytes 4 and 5 hold the echoed pack info, low byte first.
            ushort lastRespCmdInfo = (ushort)(((ushort)response[5]) << 8 | (ushort)response[4]);
            GetCRC(response, ref CRC);

            // status is copied before the checks, so the caller gets it even when the result is
            // false.
            status = response[6];

            // The check passes only if the CRC matches, byte 3 echoes lastCmdTypeId, the pack info
            // equals lastCmdTypeInfo and byte 6 is not 1. For example, after a DATA1 pack with id
            // 0x0102 the reply must carry 0x02 at index 4 and 0x01 at index 5.
            if ((CRC[0] == response[response.Length - 2]) && (CRC[1] == response[response.Length - 1]) && (response[3] == lastCmdTypeId) && (lastRespCmdInfo == lastCmdTypeInfo) && (response[6] != 1))
                return true;
            else
                return false;
        }

        public bool SendFirmwareHeader(byte address, byte[] data)
        {
            // 21 bytes: 3 lead bytes, 16 data bytes and the CRC, with no pack info.
            return SendFirmwareCommand(address, (byte)FirmwareCmdId.FW_CMD_ID_HEADER, 16 + 5, data, 16, 0);
        }

        public bool SendFirmwareDataType1(byte address, byte[] data, int packId)
        {
            // 135 bytes: 3 lead bytes, packId in two bytes, 128 data bytes and the CRC. packId
            // keeps only its low 16 bits, and a packId of 0 moves the data to index 3.
            return SendFirmwareCommand(address, (byte)FirmwareCmdId.FW_CMD_ID_DATA1, 128 + 7, data, 128, (UInt16)packId);
        }

        public bool SendFirmwareDataType2(byte address, byte[] data, int packSize)
        {
            // packSize also serves as the pack info, so the frame is 3 + 2 + packSize + 2 bytes.
            // Its length is cast to a byte, so a packSize above 248 wraps the frame length.
            return SendFirmwareCommand(address, (byte)FirmwareCmdId.FW_CMD_ID_DATA2, (byte)(packSize + 7), data, (byte)packSize, (ushort)packSize);
        }

        public bool SendFirmwareFooter(byte address)
        {
            // A payload-free 5-byte frame, like the request; the error and reset commands below
            // share this layout.
            return SendFirmwareCommand(address, (byte)FirmwareCmdId.FW_CMD_ID_FOOTER, 5, null, 0, 0);
        }

        public bool SendFirmwareError(byte address)
        {
            return SendFirmwareCommand(address, (byte)FirmwareCmdId.FW_CMD_ID_ERROR, 5, null, 0, 0);
        }

        public bool SendFirmwareReset(byte address)
        {
            return SendFirmwareCommand(address, (byte)FirmwareCmdId.FW_CMD_ID_RST, 5, null, 0, 0);
        }
    }
}
