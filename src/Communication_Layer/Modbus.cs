/*
 * Builds and exchanges Modbus-style frames with the device over a shared CommunicationInterface.
 * It handles register reads with function 3, writes with a function byte chosen by the caller and
 * a byte-counted payload, and a send-only broadcast to address 0. Each exchange discards both
 * buffers, sends a frame signed by GetCRC, reads the reply byte by byte with GetResponse and
 * validates its CRC. The register read also briefly recolors two caller-supplied text boxes to
 * mark send and receive. Results come back as bools and ref parameters, while modbusStatus keeps
 * the last outcome text.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading;

namespace Battery_Insider
{
    class Modbus
    {
        //CommunicationInterfaces
        public CommunicationInterface bmsInterface;
        /// <summary>
        /// Outcome text of the last exchange, overwritten by the send methods on most paths.
        /// </summary>
        string modbusStatus;
        bool portStatus;

        public Modbus(ref CommunicationInterface intfc)
        {
            bmsInterface = intfc;
        }
        ~Modbus()
        {
        }

        public bool GetPortStatus
        {
            get
            {
                // Reads IsOpen from the interface each time and caches it in portStatus.
                return portStatus = bmsInterface.IsOpen;
            }
        }

        public string GetPort()
        {
            return bmsInterface.goodPort;
        }

        public bool Open(string name)
        {
            return true;
        }

        public bool Close()
        {
            return true;
        }

        /// <summary>
        /// Uses the same CRC-16 as the other protocol classes: it covers every byte but the last
        /// two and puts the low byte in CRC[0]. Being static, it can sign or check frames without
        /// an instance.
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

        /// <summary>
        /// Fills an 8-byte request: address, function, then the start register and the register
        /// count, each big-endian, then the CRC low byte first. For example, start 0x0010 and count
        /// 2 give 00 10 00 02 after the address and function. message must already be 8 long,
        /// because the CRC slots are taken from its end.
        /// </summary>
        public void BuildMessage(byte address, byte type, ushort start, ushort registers, ref byte[] message)
        {
            byte[] CRC = new byte[2];

            message[0] = address;
            message[1] = type;
            message[2] = (byte)(start >> 8);
            message[3] = (byte)start;
            message[4] = (byte)(registers >> 8);
            message[5] = (byte)registers;

            GetCRC(message, ref CRC);
            message[message.Length - 2] = CRC[0];
            message[message.Length - 1] = CRC[1];
        }

        /// <summary>
        /// True only when the trailing two bytes equal the CRC of the rest, low byte first.
        /// </summary>
        public static bool CheckResponse(byte[] response)
        {
            byte[] CRC = new byte[2];
            GetCRC(response, ref CRC);

            if ((CRC[0] == response[response.Length - 2]) && (CRC[1] == response[response.Length - 1]))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns true whenever the CRC matches, even if the device reports an error; that result
        /// goes into status instead. A second byte of 1 sets "OK". Otherwise the fourth byte picks
        /// one of four error texts, and a code above 3 leaves status as the caller passed it.
        /// </summary>
        private bool CheckResponseExtended11_13(byte[] response, ref string status)
        {
            byte[] CRC = new byte[2];
            GetCRC(response, ref CRC);

            if ((CRC[0] == response[response.Length - 2]) && (CRC[1] == response[response.Length - 1]))
            {
                if (response[1] == 1) // no error
                    status = "OK";
                else
                {
                    switch (response[3])
                    {
                        case 0: status = "Unknown error";
                            break;
                        case 1: status = "Bad Address";
                            break;
                        case 2: status = "Bad Values";
                            break;
                        case 3: status = "Bad Incoming CRC";
                            break;
                    }
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Reads bytes until response is full and returns false on a closed port, a timeout, a
        /// reached timeout count or an I/O error. Only a zero second byte changes the length, to 6,
        /// through ref.
        /// </summary>
        private bool GetResponse(ref byte[] response)
        {
            CommunicationInterface.E_operationStatus statusRead = CommunicationInterface.E_operationStatus.NotSet;

            for (int resIter = 0; resIter < response.Length; ++resIter)
            {
                statusRead = bmsInterface.ReadByte(ref response[resIter]);
                if (statusRead == CommunicationInterface.E_operationStatus.PortClosed || statusRead == CommunicationInterface.E_operationStatus.Timeout || statusRead == CommunicationInterface.E_operationStatus.TimeoutsCountReached || statusRead == CommunicationInterface.E_operationStatus.IOException)
                {
                    return false;
                }

                if (resIter == 1)
                    if (response[1] == 0)
                        Array.Resize(ref response, 6);
            }

            return true;
        }

        // Write single or multiple registers (fc = 11 or 13)
        public bool SendFc11_13(byte address, byte Cmd, byte registersToSend, ushort[] values, ref string writeStatus)
        {
            // The frame is address, Cmd, a byte count, each value low byte first, then the CRC,
            // for a length of 5 + 2 * registersToSend. For example, values 0x1234 and 0x0001 go
            // out as 34 12 01 00 after a count byte of 4. values must hold at least
            // registersToSend entries.
            if (bmsInterface.IsOpen)
            {
                byte[] writeMessageArray = new byte[5 + 2 * registersToSend];
                byte[] response = new byte[5];
                byte[] CRC = new byte[2];

                writeMessageArray[0] = address;
                writeMessageArray[1] = Cmd;

                // The count is cast to a byte, so above 127 registers it wraps: 130 registers give
                // 260, which is stored as 4.
                writeMessageArray[2] = (byte)(registersToSend * 2);

                for (int i = 0; i < registersToSend; ++i)
                {
                    writeMessageArray[3 + 2 * i] = (Byte)(values[i]);
                    writeMessageArray[4 + 2 * i] = (Byte)(values[i] >> 8);
                }

                GetCRC(writeMessageArray, ref CRC);
                writeMessageArray[writeMessageArray.Length - 2] = CRC[0];
                writeMessageArray[writeMessageArray.Length - 1] = CRC[1];

                // Buffers are discarded after the frame is built and just before sending, so no
                // earlier reply is mistaken for this one.
                if ((bmsInterface.DiscardOutBuffer() == CommunicationInterface.E_operationStatus.IOException) || (bmsInterface.DiscardInBuffer() == CommunicationInterface.E_operationStatus.IOException))
                    return false;

                try
                {
                    if (bmsInterface.SendData(writeMessageArray, writeMessageArray.Length) == CommunicationInterface.E_operationStatus.IOException)
                        return false;

                    if (!GetResponse(ref response))
                    {
                        modbusStatus = "No response from BMS";
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    modbusStatus = "Error in write event: " + ex.Message;
                    return false;
                }

                // writeStatus carries the device's result text, and true here means only that the
                // CRC matched.
                if (CheckResponseExtended11_13(response, ref writeStatus))
                {
                    modbusStatus = "Write successful" + writeStatus;
                    return true;
                }
                else
                {
                    modbusStatus = "CRC error in received package";
                    return false;
                }
            }
            else
            {
                modbusStatus = "Serial port not open";
                return false;
            }
        }

        /// <summary>
        /// Uses the same payload layout as SendFc11_13 but is addressed to 0 and reads no reply.
        /// True means the frame went out without an I/O error, and writeStatus is never set.
        /// </summary>
        public bool SendFc11_13_Broadcast(byte Cmd, byte registersToSend, ushort[] values, ref string writeStatus)
        {
            if (bmsInterface.IsOpen)
            {
                byte address = 0;
                byte[] writeMessageArray = new byte[5 + 2 * registersToSend];
                byte[] CRC = new byte[2];

                writeMessageArray[0] = address;
                writeMessageArray[1] = Cmd;

                writeMessageArray[2] = (byte)(registersToSend * 2);

                for (int i = 0; i < registersToSend; ++i)
                {
                    writeMessageArray[3 + 2 * i] = (Byte)(values[i]);
                    writeMessageArray[4 + 2 * i] = (Byte)(values[i] >> 8);
                }

                GetCRC(writeMessageArray, ref CRC);
                writeMessageArray[writeMessageArray.Length - 2] = CRC[0];
                writeMessageArray[writeMessageArray.Length - 1] = CRC[1];

                if ((bmsInterface.DiscardOutBuffer() == CommunicationInterface.E_operationStatus.IOException) || (bmsInterface.DiscardInBuffer() == CommunicationInterface.E_operationStatus.IOException))
                    return false;

                try
                {
                    if (bmsInterface.SendData(writeMessageArray, writeMessageArray.Length) == CommunicationInterface.E_operationStatus.IOException)
                        return false;

                    return true;
                }
                catch (Exception ex)
                {
                    modbusStatus = "Error in write event: " + ex.Message;
                    return false;
                }
            }
            else
            {
                modbusStatus = "Serial port not open";
                return false;
            }
        }

        // Read multiple registers fc3
        public bool SendFc3(byte address, ushort start, ushort registers, ref ushort[] values, TextBox tBoxT, TextBox tBoxR)
        {
            // Reads registers values starting at start with function 3. The reply is sized as 3
            // header bytes, 2 per register and 2 CRC bytes. tBoxT blinks before the send, and
            // tBoxR blinks after a valid reply.
            if (bmsInterface.IsOpen)
            {
                byte[] writeMessageArray = new byte[8];
                byte[] response = new byte[5 + 2 * registers];

                BuildMessage(address, (byte)3, start, registers, ref writeMessageArray);

                if ((bmsInterface.DiscardOutBuffer() == CommunicationInterface.E_operationStatus.IOException) || (bmsInterface.DiscardInBuffer() == CommunicationInterface.E_operationStatus.IOException))
                    return false;
                try
                {
                    // BeginInvoke queues each color change on the text box's dispatcher, and the
                    // 30 ms sleep on the calling thread spaces the light and dark colors apart to
                    // give a short blink.
                    tBoxT.Dispatcher.BeginInvoke(new Action(() => { tBoxT.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#B0CAF0"); }), null);
                    Thread.Sleep(30);
                    tBoxT.Dispatcher.BeginInvoke(new Action(() => { tBoxT.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#184180"); }), null);


                    if (bmsInterface.SendData(writeMessageArray, writeMessageArray.Length) == CommunicationInterface.E_operationStatus.IOException)
                        return false;

                    if (!GetResponse(ref response))
                    {
                        modbusStatus = "No response from BMS";
                        return false;
                    }

                }
                catch (Exception ex)
                {
                    modbusStatus = "Error in read event: " + ex.Message;
                    return false;
                }

                if (CheckResponse(response))
                {
                    tBoxR.Dispatcher.BeginInvoke(new Action(() => { tBoxR.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#B0CAF0"); }), null);
                    Thread.Sleep(30);
                    tBoxR.Dispatcher.BeginInvoke(new Action(() => { tBoxR.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#184180"); }), null);

                    // Values are decoded big-endian: bytes 0x01 0x2C at indices 3 and 4 give
                    // values[0] = 300. A reply cut to 6 bytes gives zero iterations, and values
                    // must have room for registers entries.
                    for (int i = 0; i < (response.Length - 5) / 2; i++)
                    {
                        values[i] = response[2 * i + 3];
                        values[i] <<= 8;
                        values[i] += response[2 * i + 4];
                    }

                    modbusStatus = "Read successful";
                    return true;
                }
                else
                {
                    modbusStatus = "CRC error";
                    return false;
                }
            }
            else
            {
                modbusStatus = "Serial port not open";
                return false;
            }
        }

    }
}
