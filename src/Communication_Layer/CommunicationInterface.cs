/*
 * Manages one serial link to a device: it finds a port that answers, opens it at fixed settings,
 * and sends and reads bytes while tracking link health. SearchForInterface probes either every
 * candidate port (non-Bluetooth ports first, then Bluetooth ports judged usable) or only the port
 * picked in the combo box. Each candidate is opened and probed first with a Modbus read and then
 * with a second request, and the one that answers decides whether interfaceState becomes Operating
 * or InBootloader. SendData, ReceiveData and ReadByte share subsequentTimeoutsCount: a run of
 * timeouts marks the link Lost and, past a limit, closes the port. Close clears goodPort so the
 * next search probes again, and labels, text boxes and the combo box field are changed through
 * BeginInvoke.
 */
using Microsoft.Win32;
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Battery_Insider;

namespace Battery_Insider
{
    public class CommunicationInterface
    {
        /// <summary>
        /// Result of each I/O helper. SendData, ReceiveData, ReadByte, SetReadTimeout and the
        /// discard methods turn exceptions into these values, so callers compare statuses instead
        /// of catching.
        /// </summary>
        public enum E_operationStatus
        {
            NotSet = 0,
            PortClosed,
            Success,
            Timeout,
            IOException,
            OtherReadException,
            BadCRC,
            BadResponse,
            TimeoutsCountReached,
            NotImplemented
        }

        public enum E_tasksUsingInterface
        {
            NoTask = 0,
            CommunicationTask,
            BootloaderTask
        }

        /// <summary>
        /// Kept in portCloseReason when a failure closes the port. Nothing in this class sets it
        /// back, so it holds the most recent recorded cause.
        /// </summary>
        public enum E_portCloseReason
        {
            Unknown = 0,
            TimeoutCountsReached,
            IOException,
            ProgramClose,
            NoResponseWhileSearching
        }

        /// <summary>
        /// Drives IsOpen, IsOperating, InBootloader and IsSearching. A search sets Searching, Open
        /// sets Opened, a successful probe or SetStateOperating sets Operating or InBootloader, and
        /// Close sets Closed. NotInitialised is only the starting value.
        /// </summary>
        public enum E_intefaceStates
        {
            NotInitialised = 0,
            Searching,
            Opened,
            Operating,
            InBootloader,
            Closed
        }

        /// <summary>
        /// Down from construction and after Close. SearchingForPeer during a search, when timeouts
        /// are not counted. Up once a search finds a port or any read succeeds. Lost after a run of
        /// timeouts.
        /// </summary>
        public enum E_linkStatus
        {
            Down = 0,
            SearchingForPeer,
            Lost,
            Up
        }

        public enum E_deviceStates
        {
            Disconnected = 0,
            Operating,
            InBootloader
        }
        
        private const byte AVAILABLE_PORTS = 100;
        /// <summary>
        /// Counts consecutive send or read timeouts. Open, Close and every successful ReceiveData
        /// or ReadByte clear it, but a successful SendData does not, so sends alone never end a
        /// timeout run.
        /// </summary>
        private ushort subsequentTimeoutsCount;
        private CommunicationInterface.E_portCloseReason portCloseReason;
        public CommunicationInterface.E_intefaceStates interfaceState;
        public CommunicationInterface.E_deviceStates deviceState;
        private TextBox tBoxTx;
        private TextBox tBoxRx;
        public CommunicationInterface.E_linkStatus linkStatus;
        private readonly Label lblComStatus;
        private Label lblOnlineStatus;
        private Label lblOnlineStatus2;
        private System.Windows.Threading.Dispatcher mainWindowDispatcher;
        private List<Tuple<string, byte>> comPortsList
            = new List<Tuple<string, byte>>();
        /// <summary>
        /// Holds the port that answered a probe, or the text None. SearchForInterface skips probing
        /// while this holds a real name, and Close puts None back.
        /// </summary>
        public string goodPort = "None";
        /// <summary>
        /// Name passed to the last successful Open. It is kept after Close so the close messages
        /// can name the port.
        /// </summary>
        private string openPort = "";
        /// <summary>
        /// Either Auto, meaning every candidate port is probed, or a port name from the combo box
        /// that is probed alone. Close(true) and a failed manual Open set it back to Auto and
        /// select combo index 0, which ManualSearchForInterface fills with Auto.
        /// </summary>
        public string manuaPortSelected = "Auto";
        private ComboBox manualCbPort;

        public static readonly object _locker = new object();

        /// <summary>
        /// The single serial port behind every read and write. Open reconfigures it for each
        /// candidate port during a search.
        /// </summary>
        SerialPort sp = new SerialPort();

        /// <summary>
        /// Address placed in the first byte of both probe requests. It is a byte copied when the
        /// constructor runs, so later changes to the caller's variable passed by ref do not reach
        /// it.
        /// </summary>
        public byte moduleId;

        /// <summary>
        /// Stores the controls and captures Dispatcher.CurrentDispatcher, the dispatcher of the
        /// calling thread. Later label and combo updates are posted to it, so the object should be
        /// built on the thread that owns those controls. The link starts Down, and interfaceState
        /// keeps its default NotInitialised.
        /// </summary>
        public CommunicationInterface(TextBox BoxTx,
                                      TextBox BoxRx, 
                                      ref Label comStatus, 
                                      ref Label onlineStatus,
                                      ref Label onlineStatus2,
                                      ref ComboBox cbComPort,
                                      ref byte activeModuleId)
        {
            tBoxTx = BoxTx;
            tBoxRx = BoxRx;
            lblComStatus = comStatus;
            lblOnlineStatus = onlineStatus;
            lblOnlineStatus2 = onlineStatus2;
            manualCbPort = cbComPort;
            linkStatus = E_linkStatus.Down;
            mainWindowDispatcher = Dispatcher.CurrentDispatcher;
            moduleId = activeModuleId;
        }

        /// <summary>
        /// Closes the port when the object is collected. Close only acts if interfaceState counts
        /// as open.
        /// </summary>
        ~CommunicationInterface()
        {
            this.Close(true);
        }

        /// <summary>
        /// Judged by interfaceState rather than sp.IsOpen. Close, SendData, ReceiveData, ReadByte
        /// and both probes all gate on this value.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                if((this.interfaceState == E_intefaceStates.Opened) ||
                    (this.interfaceState == E_intefaceStates.Operating) ||
                    (this.interfaceState == E_intefaceStates.InBootloader))
                {
                    return true;
                }
                return false;
            }
        }
        public bool InBootloader
        {
            get
            {
                if (this.interfaceState == E_intefaceStates.InBootloader)
                {
                    return true;
                }
                return false;
            }
        }
        public bool IsOperating
        {
            get
            {
                if (this.interfaceState == E_intefaceStates.Operating)
                {
                    return true;
                }
                return false;
            }
        }
        public bool IsSearching
        {
            get
            {
                if (this.interfaceState == E_intefaceStates.Searching)
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// True when the latest recorded close reason is the timeout limit. It stays true after a
        /// reopen, because portCloseReason changes only when another failure is recorded.
        /// </summary>
        public bool PortTimeouted
        {
            get
            {
                if (this.portCloseReason == E_portCloseReason.TimeoutCountsReached)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Milliseconds passed straight to the SerialPort. Open sets 100 for each candidate port,
        /// and Close puts 100 back.
        /// </summary>
        public int ReadTimeout
        {
            get
            {
                return sp.ReadTimeout;
            }
            set
            {
                sp.ReadTimeout = value;
            }
        }

        /// <summary>
        /// Milliseconds allowed for SerialPort writes. Open sets 500.
        /// </summary>
        public int WriteTimeout
        {
            get
            {
                return sp.WriteTimeout;
            }
            set
            {
                sp.WriteTimeout = value;
            }
        }

        /// <summary>
        /// Status-returning form of the ReadTimeout setter. An InvalidOperationException closes the
        /// port and records IOException as the reason. Any other exception gives OtherReadException
        /// and leaves the port as it is.
        /// </summary>
        public E_operationStatus SetReadTimeout(int timeout)
        {
            try
            {
                this.ReadTimeout = timeout;
            }
            catch (Exception ex)
            {
                if (ex is InvalidOperationException)
                {
                    this.Close(true);
                    portCloseReason = E_portCloseReason.IOException;
                    return E_operationStatus.IOException;
                }
                return E_operationStatus.OtherReadException;
            }
            return E_operationStatus.Success;
        }

        public bool GetAccess(CommunicationInterface.E_tasksUsingInterface task)
        {
            return true;
        }

        /// <summary>
        /// Sets Operating with no probe and no check of the port.
        /// </summary>
        public void SetStateOperating()
        {
            this.interfaceState = CommunicationInterface.E_intefaceStates.Operating;
        }

        /// <summary>
        /// taskRunning is passed on by ref and checked before each port and each attempt, so the
        /// search stops once it reads false. With goodPort already set, no port is touched and the
        /// link is simply reported Up. Otherwise the auto list or the one manual port is probed and
        /// goodPort is filled on success. Returns true only when goodPort ends up a real port name.
        /// </summary>
        public bool SearchForInterface(ref bool taskRunning)
        {
            // While the link is SearchingForPeer, probe timeouts do not add to
            // subsequentTimeoutsCount. A silent candidate port therefore cannot mark the link Lost
            // or reach the close limit.
            linkStatus = E_linkStatus.SearchingForPeer;
            this.interfaceState = CommunicationInterface.E_intefaceStates.Searching;

            comPortsList.Clear();

            if (goodPort == "None")
            {
                if (manuaPortSelected == "Auto")
                {
                    comPortsList = GetComPorts(AVAILABLE_PORTS);
                    CheckComPorts(comPortsList, ref goodPort, ref taskRunning);
                }
                else
                {
                    ManualCheckComPort(manuaPortSelected, ref goodPort ,ref taskRunning);
                }
            }

            if ((goodPort != null) && (goodPort != "None"))
            {
                linkStatus = E_linkStatus.Up;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Refills the given combo box directly: Auto first, then each distinct port name, with
        /// Auto selected. Close and ManualCheckComPort rely on index 0 being Auto when they reset
        /// the selection.
        /// </summary>
        public void ManualSearchForInterface(ComboBox cb)
        {
            string[] portNames = SerialPort.GetPortNames().Distinct().ToArray();
            cb.Items.Clear();
            cb.Items.Add("Auto");
            cb.SelectedIndex = 0;
            foreach (var item in portNames)
            {
                cb.Items.Add(item);
            }
        }

        /// <summary>
        /// Returns true when the named port is open at 115200 baud, 8 data bits, no parity and one
        /// stop bit. If sp is already open on another port, it is only closed and false is
        /// returned, so the caller must call Open again. If sp is already open on the same port,
        /// Open returns true without touching settings or interfaceState.
        /// </summary>
        public bool Open(string interfaceName)
        {
            // Each open attempt starts a fresh timeout run.
            subsequentTimeoutsCount = 0;

            bool success = false;

            if (!this.sp.IsOpen)
            {
                try
                {
                    this.sp.PortName = interfaceName;
                    this.sp.BaudRate = 115200;
                    this.sp.DataBits = 8;
                    this.sp.Parity = Parity.None;
                    this.sp.StopBits = StopBits.One;
                    this.sp.ReadTimeout = 100;
                    this.sp.WriteTimeout = 500;
                    Thread.Sleep(100);
                    sp.Open();
                    // Only reached when sp.Open does not throw, so openPort always names a port
                    // that did open.
                    openPort = interfaceName;
                    CommonZALVATIAStuff.CommonFunctions.DebugPrint(openPort + " opened successfully");
                    this.interfaceState = E_intefaceStates.Opened;
                    success = true;
                }
                catch (Exception ex)
                {
                    // An InvalidOperationException also runs Close(true), which only acts if
                    // interfaceState already counts as open, and then records IOException. Every
                    // failure returns false.
                    if (ex is InvalidOperationException)
                    {
                        this.Close(true);
                        portCloseReason = E_portCloseReason.IOException;
                        CommonZALVATIAStuff.CommonFunctions.DebugPrint("USB kabelis istrauktas");
                        success = false;
                    }
                    success = false;
                }
            }
            else if (interfaceName != sp.PortName)
            {
                sp.Close();
                success = false;
            }
            else
            {
                success = true;
            }

            return success;
        }

        /// <summary>
        /// Unless IsOpen, this only logs and returns false. On success it clears goodPort, the
        /// timeout count and the link. resetToAutoFlag true also returns the manual selection to
        /// Auto and posts index 0 to the combo box. False keeps the manual port for the next
        /// search.
        /// </summary>
        public bool Close(bool resetToAutoFlag)
        {
            if (this.IsOpen)
            {
                try
                {
                    if (this.sp.IsOpen)
                    {
                        this.sp.Close();  //SERIAL PORT CLOSE
                    }
                    // Puts back the 100 ms read timeout that Open and the search use.
                    sp.ReadTimeout = 100;
                }
                catch (Exception ex)
                {
                    // A failed close returns false before any state is reset, so interfaceState
                    // still reads as open.
                    if (ex is InvalidOperationException)
                    {
                        portCloseReason = E_portCloseReason.IOException;
                    }
                    else
                    {
                        CommonZALVATIAStuff.CommonFunctions.DebugPrint("Error closing " + this.openPort + ": " + ex.Message);
                    }
                    return false;
                }
                CommonZALVATIAStuff.CommonFunctions.DebugPrint(this.openPort + " closed successfully");
                this.goodPort = "None";
                this.interfaceState = E_intefaceStates.Closed;
                subsequentTimeoutsCount = 0;
                this.linkStatus = E_linkStatus.Down;
                if (resetToAutoFlag)
                {
                    manuaPortSelected = "Auto";
                    mainWindowDispatcher.BeginInvoke(new Action(() => manualCbPort.SelectedIndex = 0));
                }
                return true;
            }
            CommonZALVATIAStuff.CommonFunctions.DebugPrint(openPort + " is not open");
            return false;
        }

        /// <summary>
        /// Drops unsent bytes. Only an InvalidOperationException changes the result: it closes the
        /// port and returns IOException. For any other exception the method still returns Success.
        /// </summary>
        public E_operationStatus DiscardOutBuffer()
        {
            var ret = E_operationStatus.Success;
            try
            {
                this.sp.DiscardOutBuffer();
            }
            catch (Exception ex)
            {
                if (ex is InvalidOperationException)
                {
                    this.Close(true);
                    portCloseReason = E_portCloseReason.IOException;
                    CommonZALVATIAStuff.CommonFunctions.DebugPrint("USB kabelis istrauktas");
                    ret = E_operationStatus.IOException;
                }
            }
            return ret;
        }
        /// <summary>
        /// Same handling as DiscardOutBuffer, applied to unread received bytes. ReceiveData,
        /// ReadByte and both probes call it to drop stale input.
        /// </summary>
        public E_operationStatus DiscardInBuffer()
        {
            var ret = E_operationStatus.Success;
            try
            {
                this.sp.DiscardInBuffer();
            }
            catch (Exception ex)
            {
                if (ex is InvalidOperationException)
                {
                    this.Close(true);
                    portCloseReason = E_portCloseReason.IOException;
                    CommonZALVATIAStuff.CommonFunctions.DebugPrint("USB kabelis istrauktas");
                    ret = E_operationStatus.IOException;
                }
            }
            return ret;
        }
        /// <summary>
        /// Writes count bytes from buffer and returns PortClosed without writing when IsOpen is
        /// false. A write timeout is counted only when the link is not SearchingForPeer. A success
        /// returns at once without clearing the count.
        /// </summary>
        public E_operationStatus SendData(byte[] buffer, int count)
        {
            // This is the Lost threshold: 3 while the link is Up, otherwise the shared
            // LINK_LOST_SUBSEQUENT_TIMEOUT. Example with the link Up: three timeouts in a row give
            // counts 1, 2 and 3, and the third marks the link Lost unless the close limit was
            // passed first. Later calls then use the shared constant as the threshold.
            ushort maxTimeoutsCount = CommonZALVATIAStuff.CommonConstants.LINK_LOST_SUBSEQUENT_TIMEOUT;

            if (this.linkStatus == E_linkStatus.Up)
            {
                maxTimeoutsCount = 3;
            }

            if (this.IsOpen)
            {
                try
                {
                    this.sp.Write(buffer, 0, count);
                    return E_operationStatus.Success;
                }
                catch (Exception ex)
                {
                    if (ex is TimeoutException)
                    {
                        if (this.linkStatus != E_linkStatus.SearchingForPeer)
                        {
                            subsequentTimeoutsCount++;
                            // Going past MAX_ALLOWED_SUBSEQUENT_TIMEOUT closes the port and
                            // returns TimeoutsCountReached instead of Timeout. Matching the Lost
                            // threshold below only changes linkStatus.
                            if (subsequentTimeoutsCount > CommonZALVATIAStuff.CommonConstants.MAX_ALLOWED_SUBSEQUENT_TIMEOUT)
                            {
                                this.Close(true);
                                // Set after Close(true), so this reason stays even if Close itself
                                // recorded IOException.
                                portCloseReason = E_portCloseReason.TimeoutCountsReached;
                                return E_operationStatus.TimeoutsCountReached;
                            }

                            if (subsequentTimeoutsCount == maxTimeoutsCount)
                            {
                                this.linkStatus = E_linkStatus.Lost;
                            }
                        }
                        CommonZALVATIAStuff.CommonFunctions.DebugPrint("send" + ex.Message + subsequentTimeoutsCount.ToString());
                        return E_operationStatus.Timeout;
                    }
                    else if (ex is InvalidOperationException)
                    {
                        this.Close(true);

                        CommonZALVATIAStuff.CommonFunctions.DebugPrint("USB kabelis istrauktas");
                        portCloseReason = E_portCloseReason.IOException;
                        return E_operationStatus.IOException;

                    }
                    CommonZALVATIAStuff.CommonFunctions.DebugPrint("not timeout exception" + ex.Message);
                    return E_operationStatus.OtherReadException;
                }
            }
            return E_operationStatus.PortClosed;
        }
        /// <summary>
        /// Reads exactly byteCnt bytes into buffer, one port read per byte, each with the port's
        /// read timeout, so buffer must hold at least byteCnt bytes. On a timeout, the bytes
        /// already read stay in buffer. Outside a search, the rest of the pending input is then
        /// discarded.
        /// </summary>
        public E_operationStatus ReceiveData(ref byte[] buffer, int byteCnt)
        {
            E_operationStatus ret = E_operationStatus.Success;
            ushort maxTimeoutsCount = CommonZALVATIAStuff.CommonConstants.LINK_LOST_SUBSEQUENT_TIMEOUT;

            if (this.linkStatus == E_linkStatus.Up)
            {
                maxTimeoutsCount = 3;
            }

            if (IsOpen)
            {
                try
                {
                    for(int i = 0; i < byteCnt; i++)
                    {
                        buffer[i] = (byte)this.sp.ReadByte();
                    }
                    // A completed read clears the timeout run and marks the link Up, so this, like
                    // ReadByte, is how a Lost link recovers.
                    subsequentTimeoutsCount = 0;
                    this.linkStatus = E_linkStatus.Up;
                    return ret;
                }
                catch (Exception ex)
                {
                    if (ex is TimeoutException)
                    {
                        if (this.linkStatus != E_linkStatus.SearchingForPeer)
                        {
                            subsequentTimeoutsCount++;
                            if (subsequentTimeoutsCount > CommonZALVATIAStuff.CommonConstants.MAX_ALLOWED_SUBSEQUENT_TIMEOUT)
                            {
                                this.Close(true);
                                portCloseReason = E_portCloseReason.TimeoutCountsReached;
                                return E_operationStatus.TimeoutsCountReached;
                            }

                            if (subsequentTimeoutsCount == maxTimeoutsCount)
                            {
                                this.linkStatus = E_linkStatus.Lost;
                            }

                            // Dropping leftover input keeps a late reply's remaining bytes from
                            // being read as the start of the next response. This step is skipped
                            // during a search.
                            this.DiscardInBuffer();
                        }
                        CommonZALVATIAStuff.CommonFunctions.DebugPrint(ex.Message + subsequentTimeoutsCount.ToString());
                        return E_operationStatus.Timeout;
                    }
                    else if (ex is InvalidOperationException)
                    {
                        this.Close(true);
                        CommonZALVATIAStuff.CommonFunctions.DebugPrint("USB kabelis istrauktas");
                        portCloseReason = E_portCloseReason.IOException;
                        return E_operationStatus.IOException;
                    }

                    CommonZALVATIAStuff.CommonFunctions.DebugPrint("not timeout exception" + ex.Message);
                    return E_operationStatus.OtherReadException;
                }
            }
            else //go to search state after com is closed
            {
                return E_operationStatus.PortClosed;
            }
        }

        /// <summary>
        /// Single-byte form of ReceiveData with the same timeout counting, Lost threshold and close
        /// rules. ProbeGetResponse builds whole responses from it.
        /// </summary>
        public E_operationStatus ReadByte(ref byte rxByte)
        {
            E_operationStatus ret = E_operationStatus.Success;
            ushort maxTimeoutsCount = CommonZALVATIAStuff.CommonConstants.LINK_LOST_SUBSEQUENT_TIMEOUT;

            if (this.linkStatus == E_linkStatus.Up)
            {
                maxTimeoutsCount = 3;
            }

            if (IsOpen)
            {
                try
                {
                    rxByte = (byte)this.sp.ReadByte();
                    subsequentTimeoutsCount = 0;
                    this.linkStatus = E_linkStatus.Up;
                    return ret;
                }
                catch (Exception ex)
                {
                    if (ex is TimeoutException)
                    {
                        if (this.linkStatus != E_linkStatus.SearchingForPeer)
                        {
                            subsequentTimeoutsCount++;
                            if (subsequentTimeoutsCount > CommonZALVATIAStuff.CommonConstants.MAX_ALLOWED_SUBSEQUENT_TIMEOUT)
                            {
                                this.Close(true);
                                portCloseReason = E_portCloseReason.TimeoutCountsReached;
                                return E_operationStatus.TimeoutsCountReached;
                            }

                            if (subsequentTimeoutsCount == maxTimeoutsCount)
                            {
                                this.linkStatus = E_linkStatus.Lost;
                            }

                            this.DiscardInBuffer();
                        }
                        CommonZALVATIAStuff.CommonFunctions.DebugPrint(ex.Message + subsequentTimeoutsCount.ToString());
                        return E_operationStatus.Timeout;
                    }
                    else if (ex is InvalidOperationException)
                    {
                        this.Close(true);
                        CommonZALVATIAStuff.CommonFunctions.DebugPrint("USB kabelis istrauktas");
                        portCloseReason = E_portCloseReason.IOException;
                        return E_operationStatus.IOException;
                    }

                    CommonZALVATIAStuff.CommonFunctions.DebugPrint("not timeout exception" + ex.Message);
                    return E_operationStatus.OtherReadException;
                }
            }
            else //go to search state after com is closed
            {
                return E_operationStatus.PortClosed;
            }
        }

        /// <summary>
        /// Builds the probe list: every port name that is not a Bluetooth port, with
        /// PORT_REQUEST_NUM attempts, then only the Bluetooth ports GetGoodBluetoothSerialPorts
        /// accepts, with BT_PORT_REQUEST_NUM attempts. Example: COM3, COM5 and COM7, where COM5 and
        /// COM7 are Bluetooth and only COM7 is accepted, give (COM3, PORT_REQUEST_NUM) and (COM7,
        /// BT_PORT_REQUEST_NUM). COM5 is never probed.
        /// </summary>
        private List<Tuple<string, byte>> GetComPorts(byte comNum)
        {
            string[] comPorts = SerialPort.GetPortNames();
            var bluetoothPortsAll = CommunicationInterface.GetAllBluetoothSerialPorts();
            var bluetoothPorts = CommunicationInterface.GetGoodBluetoothSerialPorts();
            var filteredPorts = comPorts.Except(bluetoothPortsAll).ToArray();
            var portNames = new List<Tuple<string, byte>>();

            foreach (var port in filteredPorts)
            {
                portNames.Add(new Tuple<string, byte>(port, CommonZALVATIAStuff.CommonConstants.PORT_REQUEST_NUM));
            }

            foreach (var port in bluetoothPorts)
            {
                portNames.Add(new Tuple<string, byte>(port, CommonZALVATIAStuff.CommonConstants.BT_PORT_REQUEST_NUM));
            }
            return portNames;
        }

        /// <summary>
        /// Probes ports in list order and stops at the first answer. Each port is opened and given
        /// Item2 attempts. An attempt sends the Modbus probe and, if that fails while the task
        /// still runs, the second probe. A Modbus answer sets Operating. The second probe's answer
        /// sets InBootloader and updates the status labels. Returns false when taskRunnig turns
        /// false, the list runs out, or a null entry is met.
        /// </summary>
        private bool CheckComPorts(List<Tuple<string, byte>> portNames, ref string availablePort, ref bool taskRunnig)
        {
            foreach (Tuple<string, byte> portName in portNames)
            {
                if (!taskRunnig)
                {
                    break;
                }
                else
                {
                    if (portName == null)
                        return false;

                    byte timeout = portName.Item2;

                    // A count of 0 would skip the port right after opening it, so the count is
                    // raised to 1.
                    if (timeout < 1)
                        timeout = 1;

                    if (this.Open(portName.Item1.ToString()))
                    {
                        for (byte tmpCntr = 0; tmpCntr < timeout; tmpCntr++)
                        {
                            if (taskRunnig)
                            {
                                if (ModbusProbe())
                                {
                                    availablePort = portName.Item1;
                                    this.goodPort = this.openPort;
                                    try
                                    {
                                        this.ReadTimeout = 100;
                                    }
                                    catch (Exception ex)
                                    {
                                        if (ex is InvalidOperationException)
                                        {
                                            CommonZALVATIAStuff.CommonFunctions.DebugPrint("USB kabelis istrauktas");
                                            // This break leaves the attempt loop, and the
                                            // Close(true) after the loop then puts goodPort back
                                            // to None before the next port.
                                            break;
                                        }
                                    }
                                    this.interfaceState = E_intefaceStates.Operating;
                                    return true;
                                }
                                else if (!taskRunnig)
                                {
                                    break;
                                }
                                else
                                {
                                    var serialNumber = new byte[12];
                                    if (ZalvatiaProbe(ref serialNumber))
                                    {
                                        this.goodPort = this.openPort;
                                        mainWindowDispatcher.BeginInvoke(new Action(() => lblComStatus.Content = "Connected to TinyAFE on " + this.goodPort));
                                        mainWindowDispatcher.BeginInvoke(new Action(() => lblOnlineStatus.Content = " In Bootloader"));
                                        mainWindowDispatcher.BeginInvoke(new Action(() => lblOnlineStatus2.Content = " In Bootloader"));

                                        try
                                        {
                                            this.ReadTimeout = 100;
                                        }
                                        catch (Exception ex)
                                        {
                                            if (ex is InvalidOperationException)
                                            {
                                                CommonZALVATIAStuff.CommonFunctions.DebugPrint("USB kabelis istrauktas");
                                                break;
                                            }
                                        }
                                        this.interfaceState = E_intefaceStates.InBootloader;
                                        return true;
                                    }
                                }
                            }
                        }
                        // Reached when every attempt failed or was cut short. Close(true) also
                        // resets the manual selection to Auto.
                        this.Close(true);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same probing as CheckComPorts for the one hand-picked port, with PORT_REQUEST_NUM
        /// attempts and no raise to 1. When no probe answers, the port is closed with Close(false),
        /// so the manual choice survives for the next search. If the port cannot be opened at all,
        /// the choice falls back to Auto and combo index 0.
        /// </summary>
        private bool ManualCheckComPort(string portName, ref string availablePort, ref bool taskRunnig)
        {
            if (taskRunnig)
            {
                if (portName == null)
                    return false;
                if (this.Open(portName))
                {
                    for (byte tmpCntr = 0; tmpCntr < CommonZALVATIAStuff.CommonConstants.PORT_REQUEST_NUM; tmpCntr++)
                    {
                        if (taskRunnig)
                        {
                            if (ModbusProbe())
                            {
                                availablePort = portName;
                                this.goodPort = this.openPort;
                                try
                                {
                                    this.ReadTimeout = 100;
                                }
                                catch (Exception ex)
                                {
                                    if (ex is InvalidOperationException)
                                    {
                                        CommonZALVATIAStuff.CommonFunctions.DebugPrint("USB kabelis istrauktas");
                                        break;
                                    }
                                }
                                this.interfaceState = E_intefaceStates.Operating;
                                return true;
                            }
                            else if (!taskRunnig)
                            {
                                break;
                            }
                            else
                            {
                                var serialNumber = new byte[12];
                                if (ZalvatiaProbe(ref serialNumber))
                                {
                                    availablePort = portName;
                                    this.goodPort = this.openPort;
                                    mainWindowDispatcher.BeginInvoke(new Action(() => lblOnlineStatus.Content = " In Bootloader"));
                                    mainWindowDispatcher.BeginInvoke(new Action(() => lblOnlineStatus2.Content = " In Bootloader"));

                                    try
                                    {
                                        this.ReadTimeout = 100;
                                    }
                                    catch (Exception ex)
                                    {
                                        if (ex is InvalidOperationException)
                                        {
                                            CommonZALVATIAStuff.CommonFunctions.DebugPrint("USB kabelis istrauktas");
                                            break;
                                        }
                                    }
                                    this.interfaceState = E_intefaceStates.InBootloader;
                                    return true;
                                }
                            }
                        }
                    }
                    this.Close(false);
                }
                else //can't open port; port not available
                {
                    availablePort = "None";
                    manuaPortSelected = "Auto";
                    mainWindowDispatcher.BeginInvoke(new Action(() => manualCbPort.SelectedIndex = 0));
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true only when the port is open, both buffers are discarded without IOException,
        /// the request is written, the whole reply is read and Modbus.CheckResponse accepts it.
        /// Discarding first keeps older bytes out of the reply.
        /// </summary>
        public bool ModbusProbe()
        {
            if (this.IsOpen)
            {
                if (DiscardOutBuffer() == E_operationStatus.IOException ||
                    DiscardInBuffer() == E_operationStatus.IOException)
                {
                    return false; //busena kai atsijungem 
                }
                //buffer for command request
                byte[] temp = new byte[] { 
                    moduleId,   
                    0x03,   //func
                    0x00,0x00,  //reg addr
                    0x00,0x02,  //count
                    0,0     //CRC
                };
                // The request asks moduleId for two registers from address 0 with function 3, a
                // standard Modbus read of holding registers. Its last two bytes are filled from
                // GetCRC. The 9-byte reply buffer fits address, function, byte count 4, four data
                // bytes and two CRC bytes.
                byte[] crc = new byte[2];

                Modbus.GetCRC(temp, ref crc);

                //modbus probe addresa;
                temp[6] = crc[0];
                temp[7] = crc[1];
               
                //buffer for response
                byte[] response = new byte[9];
                try
                { 
                    // Sets the Tx box background to one brush and, 30 ms later, to another, both
                    // through BeginInvoke. The Sleep blocks this thread, not the UI.
                    tBoxTx.Dispatcher.BeginInvoke(new Action(() => tBoxTx.Background = new BrushConverter().ConvertFromString("#B0CAF0") as SolidColorBrush));
                    Thread.Sleep(30);
                    tBoxTx.Dispatcher.BeginInvoke(new Action(() => tBoxTx.Background = new BrushConverter().ConvertFromString("#184180") as SolidColorBrush));

                    /* poll device ID */
                    if (this.SendData(temp, temp.Length)
                        == E_operationStatus.IOException)
                    {
                        return false; //busena kai atsijungem
                    }

                    /* may be no response */             
                    if (ProbeGetResponse(ref response) == false)
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    CommonZALVATIAStuff.CommonFunctions.DebugPrint("Error in read event: " + ex.Message);
                    return false;
                }
                // ProbeGetResponse may have cut response to 6 bytes, in which case CheckResponse
                // judges the shorter array.
                var crcOk = Modbus.CheckResponse(response);
                if (crcOk)
                {
                    tBoxRx.Dispatcher.BeginInvoke(new Action(() => tBoxRx.Background = new BrushConverter().ConvertFromString("#B0CAF0") as SolidColorBrush));
                    Thread.Sleep(30);
                    tBoxRx.Dispatcher.BeginInvoke(new Action(() => tBoxRx.Background = new BrushConverter().ConvertFromString("#184180") as SolidColorBrush));
                    
                    CommonZALVATIAStuff.CommonFunctions.DebugPrint("Read successful");
                    return true;
                }
                else
                {
                    CommonZALVATIAStuff.CommonFunctions.DebugPrint("CRC error");
                    return false;
                }

            }
            else
            {
                CommonZALVATIAStuff.CommonFunctions.DebugPrint("Serial port not open");
                return false;
            }
        }

        /// <summary>
        /// Same sequence as ModbusProbe with a different request: five bytes with function 0x30,
        /// the CRC pair in bytes 3 and 4, and a 19-byte reply buffer. On success it also copies
        /// bytes out of the reply into serialNumber, which must hold 12 bytes.
        /// </summary>
        public bool ZalvatiaProbe(ref byte[] serialNumber)
        {
            if (this.IsOpen)
            {
                if (DiscardOutBuffer() == E_operationStatus.IOException ||
                    DiscardInBuffer() == E_operationStatus.IOException)
                {
                    return false; //busena kai atsijungem 
                }
                //buffer for command request
                byte[] temp = new byte[] {  
                    moduleId,   
                    0x30,   //func
                    0x07,       //uuid offset
                    0x00,   //header CRC
                    0x00,     //payload CRC
                };
                byte[] crc = new byte[2];
 
                ZalvatiaProtocol.GetCRC(temp, ref crc);

                temp[3] = crc[0];
                temp[4] = crc[1];
               
                //buffer for response
                var response = new byte[13+6];
                try
                { 
                    tBoxTx.Dispatcher.BeginInvoke(new Action(() => tBoxTx.Background = new BrushConverter().ConvertFromString("#B0CAF0") as SolidColorBrush));
                    Thread.Sleep(30);
                    tBoxTx.Dispatcher.BeginInvoke(new Action(() => tBoxTx.Background = new BrushConverter().ConvertFromString("#184180") as SolidColorBrush));

                    /* poll device ID */
                    if (this.SendData(temp, temp.Length)
                        == E_operationStatus.IOException)
                    {
                        return false; //busena kai atsijungem
                    }

                    /* may be no response */             
                    if (ProbeGetResponse(ref response) == false)
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    CommonZALVATIAStuff.CommonFunctions.DebugPrint("Error in read event: " + ex.Message);
                    return false;
                }
                var crcOk = ZalvatiaProtocol.CheckResponseCRC(response);
                if (crcOk)
                {
                    // With the full 19-byte reply, i runs from 0 to 11 because i + 7 stays below
                    // 19, so serialNumber gets bytes 5 to 16. If the reply was cut to 6 bytes, 7
                    // is already not below 6 and nothing is copied.
                    for (int i = 0; (i < 12) && (i + 7 < response.Length); i++)
                    {
                        serialNumber[i] = response[i+5];
                    }
                    tBoxRx.Dispatcher.BeginInvoke(new Action(() => tBoxRx.Background = new BrushConverter().ConvertFromString("#B0CAF0") as SolidColorBrush));
                    Thread.Sleep(30);
                    tBoxRx.Dispatcher.BeginInvoke(new Action(() => tBoxRx.Background = new BrushConverter().ConvertFromString("#184180") as SolidColorBrush));
                    
                    CommonZALVATIAStuff.CommonFunctions.DebugPrint("Read successful");
                    return true;
                }
                else
                {
                    CommonZALVATIAStuff.CommonFunctions.DebugPrint("CRC error");
                    return false;
                }

            }
            else
            {
                CommonZALVATIAStuff.CommonFunctions.DebugPrint("Serial port not open");
                return false;
            }
        }

        /// <summary>
        /// Fills response one ReadByte call at a time, so each byte waits up to the read timeout.
        /// Only PortClosed, IOException, Timeout and TimeoutsCountReached end it with false. A zero
        /// in the second byte shrinks the array to 6. Because the loop tests the new Length, a
        /// 9-byte buffer then stops after byte 5, and the caller's variable holds the 6-byte array.
        /// </summary>
        private bool ProbeGetResponse(ref byte[] response)
        {
            var operationStatus = E_operationStatus.NotSet;
            for (var i = 0; i < response.Length; i++)
            {
                operationStatus = ReadByte(ref response[i]);
                if ((operationStatus == E_operationStatus.PortClosed)
                      || (operationStatus == E_operationStatus.IOException)
                      || (operationStatus == E_operationStatus.Timeout)
                      || (operationStatus == E_operationStatus.TimeoutsCountReached))
                {
                    return false;
                }

                if (i == 1)
                {
                    if (response[1] == 0)//it is bootloader or serial number
                    {
                        Array.Resize(ref response, 6);
                    }
                }

            }
            return true;
        }

        private bool GetResponse(ref byte[] response)
        {
            var operationStatus = E_operationStatus.NotSet;
            try
            {
                // Read the buffer contents
                int idx = 0;
                operationStatus = ReadByte(ref response[0]);
                if ((operationStatus == E_operationStatus.PortClosed)
                      || (operationStatus == E_operationStatus.IOException)
                      || (operationStatus == E_operationStatus.Timeout)
                      || (operationStatus == E_operationStatus.TimeoutsCountReached))
                {
                    return false;
                }

                if (response[0] != 0)
                {
                    // Only first byte in buffer was read
                    // need more...
                    idx = 1;
                }
                while (idx < response.Length)
                {
                    operationStatus = ReadByte(ref response[idx]);
                    if ((operationStatus == E_operationStatus.PortClosed)
                        || (operationStatus == E_operationStatus.IOException)
                        || (operationStatus == E_operationStatus.Timeout)
                        || (operationStatus == E_operationStatus.TimeoutsCountReached))
                    {
                        return false;
                    }
                    ++idx;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Queries every Plug and Play device through WMI and keeps serial-class devices whose
        /// DeviceID contains BTHENUM and splits on '&amp;' into at least five pieces. The fifth
        /// piece, cut at the first '_', is read as a hexadecimal address, and the device is kept
        /// only if that value is non-zero. Its port name is the first COMn match in Name, or an
        /// empty string when there is none.
        /// </summary>
        public static string[] GetGoodBluetoothSerialPorts()
        {
            Regex portNameRGX = new Regex(@"(COM\d+)");
            List<String> gpsSerialBTPorts = new List<String>();
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity");

            foreach (ManagementObject queryObj in searcher.Get())
            {
                string name = queryObj["Name"] as string;
                string deviceID = queryObj["DeviceID"] as string;
                // ClassGuid is compared below with InvariantCulture, which is case-sensitive, so
                // only the lower-case form of the GUID matches.
                string classGuid = queryObj["ClassGuid"] as string;

                // Sort out all of the invalid device types in the collection.
                //     Serial device classguid is {4D36E978-E325-11CE-BFC1-08002BE10318}.
                //     DeviceID typically looks like "BTHENUM\{00001101-0000-1000-8000-00805F9B34FB}_LOCALMFG&0000\7&1C514AF2&0&000000000000_C00000000"
                //     name should be something like '....COM4 " for serial port.
                if ((classGuid != null)
                    && (deviceID != null)
                    && (string.Equals(classGuid,
                                      @"{4d36e978-e325-11ce-bfc1-08002be10318}",
                                      StringComparison.InvariantCulture)))
                {
                    string[] splitDeviceID = deviceID.Split('&');
             
                    // The Bluetooth address is at index 4 after splitting with '&'.
                    if (splitDeviceID.Length > 4 && deviceID.Contains("BTHENUM"))
                    {
                        // For the DeviceID shape shown above, splitting on '&' gives five pieces,
                        // and the fifth is 000000000000_C00000000. Its part before '_' parses to
                        // 0, so that device is not kept.
                        var btAddressGrp = splitDeviceID[4].Split('_');
                        var btAddress = btAddressGrp[0];

                        Match portMatch = portNameRGX.Match(name);
                        string portName = "";
                        if (portMatch.Success)
                        {
                            portName = portMatch.Groups[1].ToString();
                        }

                        ulong btULongValue = Convert.ToUInt64(btAddress, 16);
                        if (btULongValue > 0) // value of 0 is invalid, we're looking for a valid bt address.
                        {
                            GetBluetoothRegistryName(btAddress);
                            // is valid, so return the port number
                            gpsSerialBTPorts.Add(portName);
                        }
                    }
                }
            }

            return gpsSerialBTPorts.ToArray();
        }

        /// <summary>
        /// Opens the device's key under the BTHPORT Devices path in HKEY_LOCAL_MACHINE and turns
        /// the bytes of its Name value into text as ASCII. Returns an empty string when the key is
        /// missing or Name is not a byte array.
        /// </summary>
        private static string GetBluetoothRegistryName(string address)
        {
            string friendlyName = "";
            string registryPath = @"SYSTEM\CurrentControlSet\Services\BTHPORT\Parameters\Devices";

            string registryKeyAddressName = string.Format(@"{0}\{1}", registryPath, address);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryKeyAddressName))
            {
                // failure..
                if (key == null) { return friendlyName; }
                {
                    byte[] blob = key.GetValue("Name") as byte[];
                    if (blob != null)
                    {
                        friendlyName = System.Text.Encoding.ASCII.GetString(blob);
                    }
                }
            }          

            return friendlyName;
        }
        /// <summary>
        /// Lists every Bluetooth-enumerated device whose Name contains (COM, whatever its device
        /// class. The port name is the text between the first parentheses of Caption. For a caption
        /// like Link (COM5), splitting on '(' and ')' gives "Link ", "COM5" and an empty piece, so
        /// COM5 is added. GetComPorts removes all of these from the plain port list.
        /// </summary>
        public static string[] GetAllBluetoothSerialPorts()
        {
            List<String> allPorts = new List<String>();
            // Look in the DEVICE portion of the WMI, NOT the PROFILE portion of the WMI
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity");

            foreach (ManagementObject queryObj in searcher.Get())
            {
                if (queryObj == null)
                {
                    continue; // query returned null, just skip the processing and goto the next
                }

                if (queryObj["PNPDeviceID"].ToString().Contains("BTHENUM") &&
                    queryObj["Name"] != null &&
                    queryObj["Name"].ToString().Contains("(COM"))
                {
                    string[] portSplit = ((String)queryObj["Caption"]).Split('(', ')');
                    if (portSplit.Count() > 0 && portSplit[1].Contains("COM"))
                    {
                        allPorts.Add(portSplit[1]);
                    }
                }
            }
            return allPorts.ToArray();
        }
    }
}
