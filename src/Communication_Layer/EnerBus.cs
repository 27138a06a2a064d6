/*
 * Sends fixed-layout command frames to a battery management device over a shared
 * CommunicationInterface. Each frame ends in a CRC-16 of the Modbus kind, written low byte first.
 * Every public command follows the same sequence: check that the port is open, discard both
 * buffers, build the frame, let GetCRC fill its last two bytes, and send it. Commands that expect
 * a reply then read it with GetResponse and verify it with CheckResponse. The result is returned
 * as a bool, and a readable explanation is left in enerbusStatus.
 */
using System;

namespace Battery_Insider
{
    class EnerBus
    {
        /// <summary>
        /// Cached port state, refreshed each time getPortOpenStatus is read.
        /// </summary>
        bool isportOpen;
        /// <summary>
        /// Outcome text of the last command. The send-only commands return true without touching
        /// it, so after them it still holds the previous call's text.
        /// </summary>
        public string enerbusStatus;
        /// <summary>
        /// Single link used by every command to discard buffers, send and read, so two commands
        /// running at once on one instance would interleave on the same buffers.
        /// </summary>
        CommunicationInterface bmsInterface;

        /// <summary>
        /// The field takes the reference the argument holds at this moment, so later reassigning
        /// the caller's variable does not affect this instance.
        /// </summary>
        public EnerBus(ref CommunicationInterface intfc)
        {
            bmsInterface = intfc;
        }
        ~EnerBus()
        {
        }

        /// <summary>
        /// Computes the Modbus CRC-16 (start 0xFFFF, reflected polynomial 0xA001) over every byte
        /// except the last two. Those two are the slots the result goes into, so message must
        /// already have its final length. The low byte is stored in CRC[0] and the high byte in
        /// CRC[1], which is the order the frame carries them.
        /// </summary>
        void GetCRC(byte[] message, ref byte[] CRC)
        {
            ushort CRCFull = 0xFFFF;
            byte CRCHigh = 0xFF, CRCLow = 0xFF;
            char CRCLSB;
            // Stopping two bytes short lets the same routine sign an outgoing frame and check a
            // received one whose CRC is already in place.
            for (int i = 0; i < (message.Length - 2); i++)
            {
                CRCFull ^= (ushort)message[i];

                for (int j = 0; j < 8; j++)
                {
                    // Each pass shifts one bit out, and when that bit was 1 the polynomial is
                    // XORed in.
                    CRCLSB = (char)(CRCFull & 0x0001);
                    CRCFull >>= 1;

                    if (CRCLSB == 1)
                        CRCFull ^= 0xA001;
                }
            }
            CRC[1] = CRCHigh = (byte)((CRCFull >> 8) & 0xFF);
            CRC[0] = CRCLow = (byte)(CRCFull & 0xFF);
        }

        /// <summary>
        /// Fills response one byte at a time and returns false on a closed port, a timeout, a
        /// reached timeout count or an I/O error; any other read status is accepted. After the
        /// second byte the array may be replaced through ref, and the loop bound follows the new
        /// length.
        /// </summary>
        private bool GetResponse(ref byte[] response)
        {
            CommunicationInterface.E_operationStatus statusRead = CommunicationInterface.E_operationStatus.NotSet;

            for (int resIter = 0; resIter < response.Length; ++resIter )
            {
                statusRead = bmsInterface.ReadByte(ref response[resIter]);
                if (statusRead == CommunicationInterface.E_operationStatus.PortClosed || statusRead == CommunicationInterface.E_operationStatus.Timeout || statusRead == CommunicationInterface.E_operationStatus.TimeoutsCountReached || statusRead == CommunicationInterface.E_operationStatus.IOException)
                {
                    return false;
                }

                // Once the second byte is known, the expected length is corrected: zero means 6
                // bytes, 0x01 or 0x04 means 5, and any other value keeps the caller's size. For
                // example, GetTargetID allocates 6, and a reply whose second byte is 0x04 shrinks
                // it to 5, so reading stops after index 4.
                if (resIter == 1 && response[1] == 0)
                    Array.Resize(ref response, 6);
                else if (resIter == 1 && response[1] != 0)
                {
                    // The length is held in a byte, so an allocated length above 255 wraps (265
                    // becomes 9), and that wrapped size is what Array.Resize applies on the
                    // default path.
                    byte respLength = (byte)response.Length;
                    switch (response[1])
                    {
                        case 0x01:
                            respLength = 0x05;
                            break;
                        case 0x04:
                            respLength = 0x05;
                            break;
                    }
                    Array.Resize(ref response, respLength);
                }
            }

            return true;
        }

        /// <summary>
        /// Recomputes the CRC over all but the final two bytes and compares it, low byte then high,
        /// with those two bytes. Nothing else in the reply is checked.
        /// </summary>
        private bool CheckResponse(byte[] response)
        {
            byte[] CRC = new byte[2];
            GetCRC(response, ref CRC);

            if ((CRC[0] == response[response.Length - 2]) && (CRC[1] == response[response.Length - 1]))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // if the port interface is settled
        public bool getPortOpenStatus
        {
            // Reads IsOpen from the interface each time, stores it in isportOpen and returns it.
            get
            {
                return isportOpen = bmsInterface.IsOpen;
            }
        }

        /// <summary>
        /// Sends the frame address, 0x02, setType, CRC low, CRC high and reads a reply allocated at
        /// 5 bytes. True means only that the reply's CRC matched; its content is not inspected.
        /// </summary>
        public bool ResetBMSField(byte address, byte setType)
        {
            byte regCmd = 0x02;
            byte[] CRC = new byte[2];

            if (bmsInterface.IsOpen)
            {
                // Clearing both directions first keeps leftover bytes from an earlier exchange
                // from being read as this reply. An I/O error here returns false without setting
                // enerbusStatus.
                if ((bmsInterface.DiscardOutBuffer() == CommunicationInterface.E_operationStatus.IOException) || (bmsInterface.DiscardInBuffer() == CommunicationInterface.E_operationStatus.IOException))
                    return false;

                byte[] writeMessageArray = new byte[5];
                byte[] response = new byte[5];

                writeMessageArray[0] = address;
                writeMessageArray[1] = regCmd;
                writeMessageArray[2] = setType;

                // The last two slots are still zero here; GetCRC skips them, and the result then
                // fills them.
                GetCRC(writeMessageArray, ref CRC);

                writeMessageArray[writeMessageArray.Length - 2] = CRC[0];
                writeMessageArray[writeMessageArray.Length - 1] = CRC[1];

                try
                {
                    if (bmsInterface.SendData(writeMessageArray, writeMessageArray.Length) == CommunicationInterface.E_operationStatus.IOException)
                        return false;

                    if (!GetResponse(ref response))
                    {
                        enerbusStatus = "No response from BMS: ";
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions thrown by the send or by the byte reads land here, and their
                    // message is kept in enerbusStatus.
                    enerbusStatus = "Error in read event: " + ex.Message;
                    return false;
                }

                if (CheckResponse(response))
                {
                    enerbusStatus = "Write successful";
                    return true;
                }
                else
                {
                    enerbusStatus = "CRC error";
                    return false;
                }
            }
            else
            {
                enerbusStatus = "Serial port not open";
                return false;
            }
        }

        /// <summary>
        /// Sends the same frame as ResetBMSField but returns as soon as it is sent, without reading
        /// a reply. True means only that SendData reported no I/O error.
        /// </summary>
        public bool ResetBMSFieldBroadcast(byte address, byte setType)
        {
            byte regCmd = 0x02;
            byte[] CRC = new byte[2];

            if (bmsInterface.IsOpen)
            {
                if ((bmsInterface.DiscardOutBuffer() == CommunicationInterface.E_operationStatus.IOException) || (bmsInterface.DiscardInBuffer() == CommunicationInterface.E_operationStatus.IOException))
                    return false;

                byte[] writeMessageArray = new byte[5];

                writeMessageArray[0] = address;
                writeMessageArray[1] = regCmd;
                writeMessageArray[2] = setType;

                GetCRC(writeMessageArray, ref CRC);

                writeMessageArray[writeMessageArray.Length - 2] = CRC[0];
                writeMessageArray[writeMessageArray.Length - 1] = CRC[1];

                try
                {
                    if (bmsInterface.SendData(writeMessageArray, writeMessageArray.Length) == CommunicationInterface.E_operationStatus.IOException)
                        return false;

                    return true;
                }
                catch (Exception ex)
                {
                    enerbusStatus = "Error in read event: " + ex.Message;
                    return false;
                }
            }
            else
            {
                enerbusStatus = "Serial port not open";
                return false;
            }
        }

        /// <summary>
        /// Sends a 4-byte frame of address, 0x13 and the CRC, with no payload, and waits for no
        /// reply.
        /// </summary>
        public bool NetworkSynchronization(byte address)
        {
            byte regCmd = 0x13;
            byte[] CRC = new byte[2];

            if (bmsInterface.IsOpen)
            {
                if ((bmsInterface.DiscardOutBuffer() == CommunicationInterface.E_operationStatus.IOException) || (bmsInterface.DiscardInBuffer() == CommunicationInterface.E_operationStatus.IOException))
                    return false;

                byte[] writeMessageArray = new byte[4];

                writeMessageArray[0] = address;
                writeMessageArray[1] = regCmd;

                GetCRC(writeMessageArray, ref CRC);

                writeMessageArray[writeMessageArray.Length - 2] = CRC[0];
                writeMessageArray[writeMessageArray.Length - 1] = CRC[1];

                try
                {
                    if (bmsInterface.SendData(writeMessageArray, writeMessageArray.Length) == CommunicationInterface.E_operationStatus.IOException)
                        return false;

                    return true;
                }
                catch (Exception ex)
                {
                    enerbusStatus = "Error in read event: " + ex.Message;
                    return false;
                }
            }
            else
            {
                enerbusStatus = "Serial port not open";
                return false;
            }
        }

        /// <summary>
        /// Sends address, a function byte chosen by the caller and one control byte plus the CRC,
        /// and reads no reply.
        /// </summary>
        public bool ControlCommand(byte address, byte cmd, byte ctrl)
        {
            byte[] CRC = new byte[2];

            if (bmsInterface.IsOpen)
            {
                if ((bmsInterface.DiscardOutBuffer() == CommunicationInterface.E_operationStatus.IOException) || (bmsInterface.DiscardInBuffer() == CommunicationInterface.E_operationStatus.IOException))
                    return false;

                byte[] writeMessageArray = new byte[5];

                writeMessageArray[0] = address;
                writeMessageArray[1] = cmd;
                writeMessageArray[2] = ctrl;

                GetCRC(writeMessageArray, ref CRC);

                writeMessageArray[writeMessageArray.Length - 2] = CRC[0];
                writeMessageArray[writeMessageArray.Length - 1] = CRC[1];

                try
                {
                    if (bmsInterface.SendData(writeMessageArray, writeMessageArray.Length) == CommunicationInterface.E_operationStatus.IOException)
                        return false;
                    return true;
                }
                catch (Exception ex)
                {
                    enerbusStatus = "Error in read event: " + ex.Message;
                    return false;
                }
            }
            else
            {
                enerbusStatus = "Serial port not open";
                return false;
            }
        }

        /// <summary>
        /// Sends the 4-byte frame address, 0x04, CRC and reads the reply. Only after a CRC match is
        /// id written; otherwise it keeps the caller's value.
        /// </summary>
        public bool GetTargetID(byte address, ref byte id)
        {
            byte regCmd = 0x04;
            byte[] CRC = new byte[2];

            if (bmsInterface.IsOpen)
            {
                if ((bmsInterface.DiscardOutBuffer() == CommunicationInterface.E_operationStatus.IOException) || (bmsInterface.DiscardInBuffer() == CommunicationInterface.E_operationStatus.IOException))
                    return false;

                byte[] writeMessageArray = new byte[4];
                byte[] response = new byte[6];

                writeMessageArray[0] = address;
                writeMessageArray[1] = regCmd;

                GetCRC(writeMessageArray, ref CRC);

                writeMessageArray[writeMessageArray.Length - 2] = CRC[0];
                writeMessageArray[writeMessageArray.Length - 1] = CRC[1];

                try
                {
                    if (bmsInterface.SendData(writeMessageArray, writeMessageArray.Length) == CommunicationInterface.E_operationStatus.IOException)
                        return false;

                    if (!GetResponse(ref response))
                    {
                        enerbusStatus = "No response from BMS: ";
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    enerbusStatus = "Error in get ID cmd: " + ex.Message;
                    return false;
                }

                if (CheckResponse(response))
                {
                    enerbusStatus = "Write successful";
                    // Index 2 is the first byte after the address and the function code.
                    id = response[2];
                    return true;
                }
                else
                {
                    enerbusStatus = "CRC error";
                    return false;
                }
            }
            else
            {
                enerbusStatus = "Serial port not open";
                return false;
            }
        }

        /// <summary>
        /// Sends targetId, 0x05 and newId and reads a reply allocated at 6 bytes, which stays 6
        /// unless its second byte is 0x01 or 0x04. Success requires only a matching CRC.
        /// </summary>
        public bool SetTargetID(byte targetId, byte newId)
        {
            byte regCmd = 0x05;
            byte[] CRC = new byte[2];

            if (bmsInterface.IsOpen)
            {
                if ((bmsInterface.DiscardOutBuffer() == CommunicationInterface.E_operationStatus.IOException) || (bmsInterface.DiscardInBuffer() == CommunicationInterface.E_operationStatus.IOException))
                    return false;

                byte[] writeMessageArray = new byte[5];
                byte[] response = new byte[6];

                writeMessageArray[0] = targetId;
                writeMessageArray[1] = regCmd;
                writeMessageArray[2] = newId;

                GetCRC(writeMessageArray, ref CRC);

                writeMessageArray[writeMessageArray.Length - 2] = CRC[0];
                writeMessageArray[writeMessageArray.Length - 1] = CRC[1];

                try
                {
                    if (bmsInterface.SendData(writeMessageArray, writeMessageArray.Length) == CommunicationInterface.E_operationStatus.IOException)
                        return false;

                    if (!GetResponse(ref response))
                    {
                        enerbusStatus = "No response from BMS: ";
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    enerbusStatus = "Error in set ID cmd: " + ex.Message;
                    return false;
                }

                if (CheckResponse(response))
                {
                    enerbusStatus = "Write successful";
                    return true;
                }
                else
                {
                    enerbusStatus = "CRC error";
                    return false;
                }
            }
            else
            {
                enerbusStatus = "Serial port not open";
                return false;
            }
        }

        /// <summary>
        /// Requests regQuantity 16-bit values of kind setType with function 0x0D. The reply is
        /// sized as 3 header bytes, 2 bytes per value and 2 CRC bytes. For example, regQuantity 4
        /// gives a 13-byte reply whose 8 data bytes at indices 3 to 10 go into vals[0] to vals[3].
        /// </summary>
        public bool GetSettingsValues(byte address, ushort regQuantity, byte setType, ref short[] vals)
        {
            byte regCmd = 0x0D;
            byte[] CRC = new byte[2];

            if (bmsInterface.IsOpen)
            {
                if ((bmsInterface.DiscardOutBuffer() == CommunicationInterface.E_operationStatus.IOException) || (bmsInterface.DiscardInBuffer() == CommunicationInterface.E_operationStatus.IOException))
                    return false;

                byte[] writeMessageArray = new byte[7];
                byte[] response = new byte[regQuantity * 2 + 5];

                writeMessageArray[0] = address;
                writeMessageArray[1] = regCmd;
                writeMessageArray[2] = setType;
                // The quantity goes out big-endian, the opposite of the CRC's low-first order.
                writeMessageArray[3] = (byte)((regQuantity & 0xFF00) >> 8);
                writeMessageArray[4] = (byte)(regQuantity & 0xFF);

                GetCRC(writeMessageArray, ref CRC);

                writeMessageArray[writeMessageArray.Length - 2] = CRC[0];
                writeMessageArray[writeMessageArray.Length - 1] = CRC[1];

                try
                {
                    if (bmsInterface.SendData(writeMessageArray, writeMessageArray.Length) == CommunicationInterface.E_operationStatus.IOException)
                        return false;

                    if (!GetResponse(ref response))
                    {
                        enerbusStatus = "No response from BMS: ";
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    enerbusStatus = "Error in write event: " + ex.Message;
                    return false;
                }

                if (CheckResponse(response))
                {
                    enerbusStatus = "Read successful";
                    // Buffer.BlockCopy copies raw bytes, so each short is assembled in the
                    // machine's byte order. vals must have room for response.Length - 5 bytes or
                    // the copy throws. A reply cut to 6 bytes copies a single byte.
                    Buffer.BlockCopy(response, 3, vals, 0, response.Length - 5);
                    return true;
                }
                else
                {
                    enerbusStatus = "CRC error";
                    return false;
                }
            }
            else
            {
                enerbusStatus = "Serial port not open";
                return false;
            }
        }
    }
}
