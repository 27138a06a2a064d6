/*
 * Runs the main window of a cell-monitoring module tool. A background loop (ModbusCommunication)
 * owns the serial link: it polls device identity, settings limits, live registers and the settings
 * block, and it sends commands that UI handlers have queued. UI handlers edit, validate, load,
 * save and upload settings, and they start BootloaderCom, a firmware-upload state machine that
 * runs on its own task. Code that needs the link either pauses the loop (through needInterface,
 * interfaceCanBeUsed and Monitor wait/pulse on _interfaceLocker) or stops it by clearing
 * isTaskRunning and restarts it afterwards. Three timers repaint status, live data and settings
 * from shared fields, gated by settingsState, settingsFetchFromBmsStoped and firstSettingsRead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Globalization;

using MessageBox = System.Windows.MessageBox;
using CommonZALVATIAStuff;
using TinyAFE_Insider;
using System.Windows.Threading;


namespace Battery_Insider
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {

        /// <summary>
        /// Each flag is set once a device value that none of the matching combobox's items carries
        /// has been reported, so ShowBadComboBoxValueMessage acts only once per box.
        /// BtnUploadSettingsClick clears all three after an upload.
        /// </summary>
        bool temperatureSensorTypeWarned = false;
        bool temperatureSensorModeWarned = false;
        bool continuousBalancingModeWarned = false;
        /// <summary>
        /// Tracks a settings read. The polling loop moves it from SettingsBufferEmpty to
        /// SettingsInBuffer when it hands a register block to settingsWindow. GUITimer_tick
        /// repaints the fields only in SettingsFilledIn. Uploads and reconnects set it back to
        /// SettingsBufferEmpty. It is public and static, so any class can read or write it.
        /// </summary>
        public static SettingsState_e settingsState = SettingsState_e.SettingsBufferEmpty;
        /// <summary>
        /// Firmware data goes out in chunks of this many bytes. GetFileInChunks puts a 16-byte
        /// header in chunk 0 and at most MAX_CHUNK_COUNT - 1 data chunks after it, so a file may
        /// hold at most 16 + 1023 × 128 = 130,960 bytes.
        /// </summary>
        const int MAX_CHUNK_SIZE = 128;
        const int MAX_CHUNK_COUNT = 1024;
        /// <summary>
        /// Failed status polls allowed per GET_RESPONSE round in BootloaderCom. It is also the
        /// number of failed sends allowed in UPDATE_REQ, SEND_FOOTER, SEND_ERROR and SEND_RESTART.
        /// </summary>
        const int MAX_STATUS_REQUESTS = 5;
        /// <summary>
        /// Larger poll budget, used only while waiting for the device to answer the erase that
        /// follows UPDATE_REQ.
        /// </summary>
        const int MAX_STATUS_REQUESTS_ERASE = 100;
        const int MAX_BOOTLOADER_REQUESTS = 5;
        /// <summary>
        /// Send failures tolerated before the upload is aborted through SEND_ERROR: 10 in
        /// SEND_HEADER (tested with &gt;=) and 11 in SEND_DATA (tested with &gt;).
        /// </summary>
        const int MAX_DATA_LOST_PACKETS = 10;

        
        /// <summary>
        /// True from SetUpdateMode(true) until FillSettingsWindow sees the first settings read
        /// after the update. While it is set, GUITimer_tick blanks the live view and the polling
        /// loop holds the chart at 1–4.8 V.
        /// </summary>
        public bool updateInProgress;
        /// <summary>
        /// Set by BtnResetBMS_Click. Like updateInProgress, it is cleared on the first settings
        /// read after the device comes back.
        /// </summary>
        public bool restartInProgress;

        /// <summary>
        /// Loop condition of BootloaderCom, set by its COMPLETE state. BtnUpdateFirmware_Click sets
        /// it to end a previous run, waits for that run, then clears it before starting a new one.
        /// </summary>
        private bool bootloaderFinished = false;

        /// <summary>
        /// Holds the tab selector that the polling loop reads to choose which register block to
        /// request: 0 for the live block, 1 for the settings block.
        /// </summary>
        private struct TabData
        {

            public ushort mainTabIndex;
        };

        
        private TabData mainTabInfo;


        /// <summary>
        /// Cell count last used to compute firstCellOffset. It starts at 0, so the first
        /// FillLiveDataWindow call with valid data always computes the offset.
        /// </summary>
        private static ushort oldCellCount = 0;
        /// <summary>
        /// Byte codes that BootloaderCom passes to SetFirmwareMode to lock or unlock the controls.
        /// </summary>
        private enum UpdateMode : byte
        {
            ON = 1,
            OFF = 0
        }

        /// <summary>
        /// Values of settingsState. The polling loop accepts a new settings block only in some of
        /// them; see the two settings cases in ModbusCommunication.
        /// </summary>
        public enum SettingsState_e : int
        {
            SettingsBufferEmpty = 0,
            SettingsInBuffer = 1,
            SettingsFilledIn = 2,
            SettingsViewUpdated = 3,
            SettingsChecked = 4
        }

        /// <summary>
        /// Guards the serial link. The polling loop holds it for each whole pass and gives it up
        /// only inside Monitor.Wait. BootloaderCom and BtnUploadSettingsClick take it while they
        /// use the link and Monitor.Pulse it when they are done.
        /// </summary>
        private static readonly object _interfaceLocker = new object();
        /// <summary>
        /// The polling loop sets this just before it waits on _interfaceLocker, so
        /// BtnUploadSettingsClick can block on it until the loop is parked. Because it is an
        /// AutoResetEvent, each Set releases one waiter.
        /// </summary>
        private static EventWaitHandle interfaceCanBeUsed = new AutoResetEvent(false);
        /// <summary>
        /// Raised by a thread that wants the link. The polling loop checks it at the top of each
        /// pass and, while it is raised, parks itself on the lock until pulsed.
        /// </summary>
        private static bool needInterface = false;

        /// <summary>
        /// Entry point of the polling task started by the constructor.
        /// </summary>
        private void RunCommunication()
        {

            ModbusCommunication();
        }

        /// <summary>
        /// True between SettingstextBoxEnter on a non-empty box and the SettingstextBoxLeave that
        /// records a changed value.
        /// </summary>
        bool settingsChanged;
        /// <summary>
        /// Number in the settings box that last got focus. SettingstextBoxLeave compares against it
        /// to detect an edit and restores it on bad or empty input.
        /// </summary>
        private double activeTextBoxValue;
        /// <summary>
        /// Module ID in the ID box at focus time. IdTextBoxLeave restores it if the box is left
        /// empty.
        /// </summary>
        private ushort idActiveTextBoxValue;
        /// <summary>
        /// Node count in the network box at focus time. FwTextBoxLeave restores it if the box is
        /// left empty.
        /// </summary>
        private ushort FwActiveTextBoxValue;
        /// <summary>
        /// Key of the combobox selection before the user opens the list. UpdateCombobox treats
        /// picking the same key again as no change.
        /// </summary>
        private String oldPeripheralsComboBoxValue;

        /// <summary>
        /// Foreground saved by the mouse-enter handler of cbTemperatureSensorType and restored on
        /// mouse leave. UpdateCombobox and ReportWrongSelectedComboSettings set it to white, so a
        /// highlighted box keeps white text after the pointer leaves.
        /// </summary>
        private System.Windows.Media.Brush cbTemperatureSensorTypeTxtColor;

        private System.Windows.Media.Brush cbTemperatureSensorModeTxtColor;

        private System.Windows.Media.Brush cbContinuousBalancingTxtColor;



        String writeStatus;
        /// <summary>
        /// Makes the first firmware-update click start the bootloader task directly. Later clicks
        /// go through the bootloaderTask != null branch, which first ends the previous run.
        /// </summary>
        bool firstFirmwareUpdate = false;
        Microsoft.Win32.OpenFileDialog openFirmwareDialog;

        /// <summary>
        /// While true, GUITimer_tick blanks the settings fields instead of repainting them.
        /// Firmware update and reset set it; it is cleared when the polling loop takes in a new
        /// settings block.
        /// </summary>
        public bool restartStopSettings = false;
        /// <summary>
        /// True while values come from a loaded file. It suppresses the revert blink in
        /// SettingstextBoxLeave and makes every change re-run all checks. Uploads and reconnects
        /// clear it.
        /// </summary>
        public bool configLoadFromFile = false;

        /// <summary>
        /// Maps each settings control name to its register data, display text, precision, combobox
        /// items and edit state. Code here always reads an entry, changes it and writes it back.
        /// </summary>
        private QuattroDictionary settingsFields;
        private TripleDictionary zeroSettingsFields;

        /// <summary>
        /// Cell-count limits. The device's own limits for the cell-count slot must equal 4 and 16
        /// before its settings limits are accepted.
        /// </summary>
        private const UInt16 MAX_CELL_NUM = 16;
        private const UInt16 MIN_CELL_NUM = 4;

        /// <summary>
        /// Highest module ID. Active IDs cycle through 1..20, and the ID and node-count boxes are
        /// clamped to this value.
        /// </summary>
        private const byte MAX_MODULE_ID = 20;

        //combo boxes that need to be checked after reading from bms
        private List<string> comboboxesToCheck = new List<string>();

        /// <summary>
        /// True while the user is editing settings. While it is set, the polling loop stops
        /// overwriting the settings view and GUITimer_tick stops repainting it.
        /// </summary>
        private bool settingsFetchFromBmsStoped = false;

        /// <summary>
        /// Cell voltages in volts for the chart, with the first cell in use at index 0.
        /// </summary>
        private float[] cellBuffer = new float[MAX_CELL_NUM];

        /// <summary>
        /// Index of the first cell in use within the 16-entry cellVoltages array: 16 minus the
        /// configured series count.
        /// </summary>
        private ushort firstCellOffset = 0;


        public string labelFirmwareVersion;
        public string labelHardwareVersion;
        public string labelHardwareSerial;



        /// <summary>
        /// Chart voltage range in volts, recomputed from the thresholds and the highest live cell.
        /// </summary>
        public double chartMinRange = 1.0;
        public double chartMaxRange = 4.8;

        /// <summary>
        /// Module address used for polling and uploads. It is kept in 1..MAX_MODULE_ID and copied
        /// into bmsInterface.moduleId whenever it changes.
        /// </summary>
        public byte activeModuleId;


        private List<TextBox> textBoxList = new List<TextBox>();


        private System.Globalization.CultureInfo toolTipCulture;

        /// <summary>
        /// Register layout: live data is read from address 0 (40 registers) and settings from
        /// address 100 (25 registers). REGS_TO_READ also sizes the buffers, and on upload it is the
        /// base address added to each field's slot.
        /// </summary>
        private const int REGS_TO_READ = 100;
        private const byte LiveRegistersCnt = 40;
        private const byte SettRegistersCnt = 25;

        /// <summary>
        /// Per-slot lower and upper limits of the settings registers. GetSettingsMinMaxVals fills
        /// them from the device and GetAlowedMinMax reads them; they are all zero until the first
        /// fetch.
        /// </summary>
        private short[] minSettingsValues;
        private short[] maxSettingsValues;

        /// <summary>
        /// Background polling loop. It is stopped by clearing isTaskRunning and waiting on it, and
        /// it is restarted only after IsCompleted.
        /// </summary>
        private Task modbusTask;
        /// <summary>
        /// Current firmware-upload task; null until the first upload.
        /// </summary>
        private Task bootloaderTask;


        /// <summary>
        /// Decoded register blocks. The polling thread fills liveDataWindow and settingsWindow, and
        /// the UI thread reads them.
        /// </summary>
        LiveDataTab liveDataWindow;
        SettingsTab settingsWindow;
        LiveDataTab liveDataWindow_Buf;
        IDTab idTab;


        /// <summary>
        /// Commands that UI handlers request and the polling loop carries out, one per pass, in
        /// this order: restart, broadcast restart, sync, balancing, DO1, DO2. ctrlId is the active
        /// ID or 0 for the whole network. The Type fields carry 1 for on and 0 for off.
        /// </summary>
        private bool restartBmsFlag = false;
        private bool restartBmsBroadcastFlag = false;
        private bool networkSyncFlag = false;
        private byte ctrlId = 0;
        private bool ctrlBalFlag = false;
        private byte ctrlBalType = 0;
        private bool ctrlDO1Flag = false;
        private byte ctrlDO1Type = 0;
        private bool ctrlDO2Flag = false;
        private byte ctrlDO2Type = 0;


        /// <summary>
        /// Loop flag of the polling task. It is volatile because UI handlers clear it from another
        /// thread to stop that task.
        /// </summary>
        private volatile bool isTaskRunning = false;
        /// <summary>
        /// rxBuffer takes the active-tab and device-info reads, rxBuffer_local takes the periodic
        /// refresh of the other block, and txBuffer holds the address/value pairs of an upload.
        /// </summary>
        private ushort[] rxBuffer;
        private ushort[] rxBuffer_local;
        private ushort[] txBuffer;


        /// <summary>
        /// Last seen firmware and hardware versions, plus a count of consecutive identical reads.
        /// IDTab.deviceKnown is set once the count passes 2 with both versions non-zero.
        /// </summary>
        private uint lastKnownFwVer = 0;
        private ushort lastKnownHwVer = 0;
        private byte bmsTypeCnt = 5;

        /// <summary>
        /// Names of the fields to upload. It is filled from settingsFields and emptied by
        /// FillSmartModbusTransmitBuf13.
        /// </summary>
        private List<string> activeSettingsFields = new List<string>();



        /// <summary>
        /// tickToRefreshInactiveTabs counts passes down to the next refresh of a block. tabToRead
        /// alternates that refresh between live data (0) and settings (1). tabStartAddr and tabRegs
        /// hold the address and count of the active-tab read.
        /// </summary>
        int tickToRefreshInactiveTabs = 0;
        int tabToRead = 0;
        ushort tabStartAddr = 0;
        ushort tabRegs = 0;


        /// <summary>
        /// Set by FillSettingsWindow on the first settings read after a connect or module change.
        /// Most buttons and uploads require it, and ControlSettingsOnCommunicationChanges(false)
        /// clears it.
        /// </summary>
        private bool firstSettingsRead = false;

        /// <summary>
        /// Last three bytes of the device ID as six hex digits, shown in the connection status
        /// text.
        /// </summary>
        string bmsID_last6 = "";



        /// <summary>
        /// Set by the validation passes when a combobox or textbox holds a value that cannot be
        /// uploaded. BtnUploadSettingsClick refuses to upload while either flag is set.
        /// </summary>
        public bool wrongSettingsComboSelected = false;
        public bool wrongSettingsTxBoxSelected = false;


        /// <summary>
        /// dTimerDateTime shows the clock, blinkTimer ends the short colour blinks, and dGUITimer
        /// repaints status, live data and settings.
        /// </summary>
        private DispatcherTimer dTimerDateTime;
        private DispatcherTimer blinkTimer;
        private System.Windows.Forms.Timer dGUITimer;
        /// <summary>
        /// Remaining milliseconds of the three blinks. Each blink tick subtracts 100 and acts when
        /// the value reaches zero or below.
        /// </summary>
        private int blinkDelay = 0;
        private int txBoxBlinkDelay = 0;
        private int rxBoxBlinkDelay = 0;
        /// <summary>
        /// Box whose out-of-range value is reverted to oldBoxValue when blinkDelay runs out.
        /// </summary>
        private TextBox blinkTextBox;
        private double oldBoxValue;
        /// <summary>
        /// Format provider for the clock text. A null value formats with the current culture.
        /// </summary>
        private CultureInfo cultInfo;


        /// <summary>
        /// True while the status labels open Device Manager on click, which is only in the
        /// NotInitialised state.
        /// </summary>
        private bool deviceManagerAdded = false;
        /// <summary>
        /// One flag per error site, so each kind of failure builds its message text only the first
        /// time.
        /// </summary>
        private bool[] errorReported = new bool[20];


        /// <summary>
        /// Shared serial-link object. The constructor builds the three protocol drivers below on
        /// it.
        /// </summary>
        public static CommunicationInterface bmsInterface;
        private Modbus modbusDriver;
        private ZalvatiaProtocol zalvatiaDriver;
        private EnerBus ener;

        /// <summary>
        /// Returns the item list stored in settingsFields for this combobox.
        /// </summary>
        public ObservableDisableableDictionary TemperatureSensorTypeProperty
        {
            get { return settingsFields["cbTemperatureSensorType"].comboBoxItems; }

        }

        public ObservableDisableableDictionary TemperatureSensorModeProperty
        {
            get { return settingsFields["cbTemperatureSensorMode"].comboBoxItems; }
        }

        public ObservableDisableableDictionary ContinuousBalancingProperty
        {
            get { return settingsFields["cbContinuousBalancing"].comboBoxItems; }
        }

        /// <summary>
        /// Names of the settings comboboxes with their slot numbers. PeripheralsComboBoxClick uses
        /// it to decide whether to remember the old selection.
        /// </summary>
        public Dictionary<String, int> SettingsComboboxes { get; set; }

        /// <summary>
        /// Builds the field table, buffers and drivers, starts the timers and launches the polling
        /// loop. InitializeComponent must run before the CommunicationInterface is built, because
        /// that object is handed the window's traffic boxes, labels and port combobox.
        /// </summary>
        public MainWindow()
        {
            // Each list starts with a '-' entry at index 0. FillEmptySettingsWindow selects that
            // entry when no device values are shown.
            ObservableDisableableDictionary temperatureSensorTypeItems = new ObservableDisableableDictionary
            {
                { "-", new ZalvatiaComboBoxItem(0xFFFF, false) },
                { "NTC 10k", new ZalvatiaComboBoxItem(0, true) },
                { "NTC 100k", new ZalvatiaComboBoxItem(1, true) }
            };

            ObservableDisableableDictionary temperatureSensorModeItems = new ObservableDisableableDictionary
            {
                { "-", new ZalvatiaComboBoxItem(0xFFFF, false) },
                { "Disabled", new ZalvatiaComboBoxItem(0, true) },
                { "Enabled", new ZalvatiaComboBoxItem(1, true) }
            };

            ObservableDisableableDictionary continuousBalancingItems = new ObservableDisableableDictionary
            {
                { "-", new ZalvatiaComboBoxItem(0xFFFF, false) },
                { "Disabled", new ZalvatiaComboBoxItem(0, true) },
                { "Enabled", new ZalvatiaComboBoxItem(1, true) }
            };

            //register = index in the settings block (order of SettingsTab.FillData)
            settingsFields = new QuattroDictionary();
            // The display text is also the key written to and read from configuration files, so
            // renaming it makes older files stop matching.
            settingsFields.Add("txtNumSeriesCells", 0, 1, 1, "Number of Series Cells");
            // A factor of 100 with two decimals means the box shows volts while the register holds
            // hundredths. For example, 3.65 V is uploaded as 365 and a read of 365 is shown as
            // 3.65.
            settingsFields.Add("txtOverVoltDetThld", 1, 1, 100, "Over-Voltage Detection Threshold [V]", 2);
            settingsFields.Add("txtOverVoltRecThld", 2, 1, 100, "Over-Voltage Recovery Threshold [V]", 2);
            settingsFields.Add("txtUnderVoltDetThld", 3, 1, 100, "Under-Voltage Detection Threshold [V]", 2);
            settingsFields.Add("txtUnderVoltRecThld", 4, 1, 100, "Under-Voltage Recovery Threshold [V]", 2);
            // Fields with factor 1 are sent as typed. A negative entry goes out as a 16-bit
            // two's-complement word, for example -20 becomes 65516.
            settingsFields.Add("txtOverTempDetThld", 5, 1, 1, "Over-Temperature Detection Threshold [°C]");
            settingsFields.Add("txtOverTempRecThld", 6, 1, 1, "Over-Temperature Recovery Threshold [°C]");
            settingsFields.Add("txtChgUnderTempDetThld", 7, 1, 1, "Charge Under-Temperature Detection [°C]");
            settingsFields.Add("txtChgUnderTempRecThld", 8, 1, 1, "Charge Under-Temperature Recovery [°C]");
            settingsFields.Add("txtDsgUnderTempDetThld", 9, 1, 1, "Discharge Under-Temperature Detection [°C]");
            settingsFields.Add("txtDsgUnderTempRecThld", 10, 1, 1, "Discharge Under-Temperature Recovery [°C]");
            settingsFields.Add("txtProtectionsRecoveryTmo", 11, 1, 1, "Protections Recovery Timeout [s]");
            // Combobox fields upload the ItemCode of the selected entry, not its index in the
            // list.
            settingsFields.Add("cbTemperatureSensorType", 12, 1, 1, "Temperature Sensor Type", cbItems: temperatureSensorTypeItems);
            settingsFields.Add("cbTemperatureSensorMode", 13, 1, 1, "Temperature Sensor Mode", cbItems: temperatureSensorModeItems);
            settingsFields.Add("txtAllowedDisbalance", 14, 1, 1, "Allowed Disbalance [mV]");
            settingsFields.Add("txtEarlyBalancingThld", 15, 1, 100, "Early Balancing Threshold [V]", 2);
            settingsFields.Add("cbContinuousBalancing", 16, 1, 1, "Continuous Balancing", cbItems: continuousBalancingItems);
            settingsFields.Add("txtAiLogicHighThld", 17, 1, 1, "Analog Input Logic High Threshold [mV]");
            settingsFields.Add("txtAiLogicLowThld", 18, 1, 1, "Analog Input Logic Low Threshold [mV]");
            settingsFields.Add("txtSleepModeEntryTmo", 19, 1, 1, "Sleep Mode Entry Timeout [s]");

            // Must list the same combobox names and slots as settingsFields.
            SettingsComboboxes = new Dictionary<String, int>
            {
                { "cbTemperatureSensorType", 12 },
                { "cbTemperatureSensorMode", 13 },
                { "cbContinuousBalancing", 16 }
            };

            // Each buffer holds REGS_TO_READ words, enough for the 40-register live block and the
            // 25-register settings block.
            rxBuffer = new ushort[REGS_TO_READ];
            rxBuffer_local = new ushort[REGS_TO_READ];
            txBuffer = new ushort[REGS_TO_READ];
            // Sized to the whole 25-register settings block that the limit requests return.
            minSettingsValues = new short[SettRegistersCnt];
            maxSettingsValues = new short[SettRegistersCnt];

            liveDataWindow = new LiveDataTab();
            settingsWindow = new SettingsTab();
            idTab = new IDTab();
            openFirmwareDialog = new Microsoft.Win32.OpenFileDialog();

            // Creates the XAML controls; everything after this call uses them.
            InitializeComponent();

            activeModuleId = 1;
            // Built only after InitializeComponent, because it is given the traffic boxes, status
            // labels and port combobox.
            bmsInterface = new CommunicationInterface(tBoxTx, tBoxRx, ref lblComStatus, ref lblOnlineStatus, ref lblOnlineStatus2, ref cbComPort, ref activeModuleId);
            modbusDriver = new Modbus(ref bmsInterface);
            zalvatiaDriver = new ZalvatiaProtocol(ref bmsInterface);
            ener = new EnerBus(ref bmsInterface);

            // Runs the initial port search with the port combobox before the polling loop starts.
            bmsInterface.ManualSearchForInterface(cbComPort);

            dTimerDateTime = new DispatcherTimer();
            InitClockTimer(dTimerDateTime);
            blinkTimer = new DispatcherTimer();
            InitBlinkTimer(blinkTimer);
            dGUITimer = new System.Windows.Forms.Timer();
            InitGUITimer(dGUITimer);

            firstFirmwareUpdate = true;// first firmware update click starts the bootloader task

            // The flag must be true before the task starts, or ModbusCommunication would return at
            // once.
            isTaskRunning = true;
            modbusTask = Task.Factory.StartNew(() => RunCommunication());
        }

        /// <summary>
        /// Splits a firmware file into a 16-byte header (chunk 0) and up to maxChunkCount - 1 data
        /// chunks of maxChunkSize bytes. It returns realCount (header included) and the byte count
        /// of the last chunk. Example with 128-byte chunks and a 316-byte file: chunk 0 holds bytes
        /// 0–15, chunks 1 and 2 hold 128 bytes each and chunk 3 holds 44, so realCount is 4 and
        /// lastChunkSize is 44.
        /// </summary>
        private byte[][] GetFileInChunks(String fileName, int maxChunkSize, int maxChunkCount, ref int realCount, ref int lastChunkSize)
        {
            int Chunk = 0;
            int j = 0;

            // Every chunk is allocated at full size. The caller trims the outer array to
            // realCount, and BootloaderCom trims the last chunk to lastChunkSize before sending
            // it.
            byte[][] ChoppedFile = new byte[maxChunkCount][];

            for (int ii = 0; ii < ChoppedFile.Length; ii++)
            {
                ChoppedFile[ii] = new byte[maxChunkSize];
            }

            try
            {
                using (BinaryReader b = new BinaryReader(File.Open(fileName, FileMode.Open, FileAccess.Read)))
                {
                    b.BaseStream.Position = 0;

                    // A file shorter than 16 bytes makes ReadByte throw; the catch below shows the
                    // message and rethrows.
                    for (j = 0; j < 16; j++)
                    {
                        ChoppedFile[0][j] = b.ReadByte();
                    }

                    // With a file of exactly 16 bytes this loop never runs, so realCount becomes 1
                    // and lastChunkSize keeps the caller's value.
                    while (b.BaseStream.Position != b.BaseStream.Length)
                    {
                        // Chunks are filled from index 1 upwards, because index 0 already holds
                        // the header.
                        for (Chunk = 1; Chunk < maxChunkCount; Chunk++)
                        {
                            for (j = 0; j < maxChunkSize; j++)
                            {
                                ChoppedFile[Chunk][j] = b.ReadByte();
                                // Stops at the end of the file. The byte just read is number j+1
                                // of this chunk, so a full last chunk gives 128.
                                if (b.BaseStream.Position == b.BaseStream.Length)
                                {
                                    lastChunkSize = j + 1;
                                    break;
                                }
                            }
                            // Also reached when a full chunk ends exactly at the end of the file.
                            // Breaking here keeps Chunk on the index of the last filled chunk.
                            if (b.BaseStream.Position == b.BaseStream.Length)
                            {
                                lastChunkSize = j+1;
                                break;
                            }
                        }
                        // The chunk loop ran through every index without reaching the end of the
                        // file, so the data does not fit.
                        if (Chunk == maxChunkCount)
                        {
                            throw new InvalidDataException("Firmware file is too large");
                        }
                    }

                    // Chunk is the index of the last data chunk, so adding 1 also counts the
                    // header.
                    realCount = Chunk+1;
                }
            }
            catch (Exception ex)
            {
                // Shows the error, then rethrows so BtnUpdateFirmware_Click's catch aborts the
                // upload and restarts polling.
                MessageBox.Show(ex.Message, "Warning...", MessageBoxButton.OK);
                throw;
            }

            return ChoppedFile;
        }


        /// <summary>
        /// Runs the firmware upload as a string-keyed state machine on its own task. The sequence
        /// is UPDATE_REQ, SEND_HEADER, one SEND_DATA per chunk and SEND_FOOTER, each followed by
        /// GET_RESPONSE, and then SEND_RESTART and COMPLETE. GET_RESPONSE polls for the
        /// acknowledgement of the last command: it moves to stateCommunicationNext on OK and back
        /// to stateCommunicationRetry when its polls run out. A rejection or an exhausted budget
        /// goes through SEND_ERROR to COMPLETE. activeModuleId 0 addresses the whole network, and
        /// then each of IDs 1..networkIds must acknowledge.
        /// </summary>
        private void BootloaderCom(byte activeModuleId, byte networkIds, byte[][] dataToSend, int lastPackLength)
        {
            // repeatCounter counts failed status polls or sends in the current state, resetCounter
            // counts retries of one step, and secondaryCounter counts failed header and data
            // sends.
            int repeatCounter = 0;
            int resetCounter = 0;
            int maxStatusRequests = MAX_STATUS_REQUESTS;

            // stateCommunicationNext is where GET_RESPONSE goes on success.
            // stateCommunicationRetry is where it goes when its poll budget is spent.
            string stateCommunication = "UPDATE_REQ";
            string stateCommunicationNext = "UPDATE_REQ";
            string stateCommunicationRetry = "UPDATE_REQ";
            // Index of the chunk to send next. Chunk 0 is the header, so data starts at 1.
            int packetCounter = 1;
            int secondaryCounter = 0;
            // True when the run ends in failure; COMPLETE uses it to choose the message.
            Boolean send_status = false;
            Boolean dataSent = false;

            // responseType and responseNo identify the acknowledgement that GET_RESPONSE waits
            // for: 0/0 after the update request, the header code, the data code with the chunk
            // index, or the short-data code with the last chunk's length.
            byte status = 0;
            byte responseType = 0;
            UInt16 responseNo = 0;

            // Stops the polling loop and waits for it to exit, so that only this task uses the
            // link.
            isTaskRunning = false;

            modbusTask.Wait();

            // Next network ID to ask for an acknowledgement when the whole network is addressed.
            byte activeNetwId = 1;

            Dispatcher.BeginInvoke((Action)(() =>
            {
                SetFirmwareMode(this, (byte)UpdateMode.ON);
            }));

            Thread.Sleep(10);
            // A polling loop that reaches its parking check while this flag is set waits on
            // _interfaceLocker instead of using the link.
            needInterface = true;

            


            // The lock is held for the whole upload. It is released only after the polling loop
            // has been restarted and pulsed at the end.
            lock (_interfaceLocker)
            {
                while (bootloaderFinished == false)
                {
                    try
                    {
                        // An I/O error from the read-timeout call means the port is gone. The loop
                        // is left at once, without COMPLETE's status messages and without turning
                        // update mode off.
                        if (bmsInterface.SetReadTimeout(100) == CommunicationInterface.E_operationStatus.IOException)
                        {
                            stateCommunication = "COMPLETE";
                            send_status = true;
                            break;
                        }

                        switch (stateCommunication)
                        {
                            case "UPDATE_REQ":
                                {
                                    // On success, waits one second for the erase to start, then
                                    // polls with the larger erase budget. resetCounter starts at
                                    // 3, so an exhausted erase poll goes straight to SEND_ERROR
                                    // instead of repeating the request.
                                    if (zalvatiaDriver.SendFirmwareRequest(activeModuleId) == true)
                                    {
                                        Dispatcher.BeginInvoke((Action)(() =>
                                        {
                                            SetInformation("Erasing Device Memory", 0, dataToSend.Length);
                                        }));

                                        stateCommunication = "GET_RESPONSE";
                                        stateCommunicationNext = "SEND_HEADER";
                                        stateCommunicationRetry = "SEND_ERROR";
                                        responseType = 0;
                                        responseNo = 0;
                                        Thread.Sleep(1000);
                                        repeatCounter = 0;
                                        maxStatusRequests = MAX_STATUS_REQUESTS_ERASE;
                                        resetCounter = 3;
                                    }
                                    else
                                    {
                                        Thread.Sleep(10);
                                        repeatCounter += 1;
                                    }

                                    // Five failed requests abort through SEND_ERROR.
                                    if (repeatCounter >= MAX_STATUS_REQUESTS)
                                    {
                                        stateCommunication = "SEND_ERROR";
                                        send_status = true;
                                        repeatCounter = 0;
                                    }
                                    break;
                                }

                            case "GET_RESPONSE":
                                {
                                    // A single-device upload asks the addressed module. A network
                                    // upload asks each ID from 1 upwards in turn.
                                    byte activeReqId;
                                    if (activeModuleId != 0)
                                    {
                                        activeReqId = activeModuleId;
                                    }
                                    else
                                    {
                                        activeReqId = activeNetwId;
                                    }

                                    if (zalvatiaDriver.GetFirmwareCmdStatus(activeReqId, responseType, responseNo, ref status) == true)
                                    {
                                        // Any status other than OK aborts immediately.
                                        if (status == (byte)Status.OK)
                                        {
                                            if (activeModuleId != 0)
                                            {
                                                stateCommunication = stateCommunicationNext;
                                                repeatCounter = 0;
                                                secondaryCounter = 0;
                                                activeNetwId = 1;
                                                resetCounter = 0;
                                                // The chunk index advances only when a data chunk
                                                // with more to follow was acknowledged. After the
                                                // header the two targets differ, and after the last
                                                // chunk Next is SEND_FOOTER, so the index stays put
                                                // in both cases.
                                                if (stateCommunicationNext == "SEND_DATA" && stateCommunicationRetry == "SEND_DATA")
                                                {
                                                    packetCounter++;
                                                }
                                            }
                                            else
                                            {
                                                // In network mode, moves on to the next ID and
                                                // advances the step only after ID networkIds has
                                                // answered OK. Example with networkIds 3: OKs from
                                                // IDs 1, 2 and 3 are needed, and activeNetwId then
                                                // returns to 1 for the next step.
                                                activeNetwId += 1;

                                                if (activeNetwId > networkIds)
                                                {
                                                    stateCommunication = stateCommunicationNext;
                                                    repeatCounter = 0;
                                                    secondaryCounter = 0;
                                                    activeNetwId = 1;
                                                    resetCounter = 0;
                                                    if (stateCommunicationNext == "SEND_DATA" && stateCommunicationRetry == "SEND_DATA")
                                                    {
                                                        packetCounter++;
                                                    }

                                                }

                                            }
                                        }
                                        else
                                        {
                                            stateCommunication = "SEND_ERROR";
                                            send_status = true;
                                            repeatCounter = 0;
                                            secondaryCounter = 0;
                                        }
                                    }
                                    else
                                    {
                                        // No answer yet, so pause briefly and count the failed
                                        // poll.
                                        Thread.Sleep(2);
                                        repeatCounter += 1;
                                    }

                                    // When the budget is spent, goes back to the step that
                                    // produced this acknowledgement and resends it, at most three
                                    // times; the fourth exhaustion aborts. Example for a data
                                    // chunk: four rounds of 5 failed polls without an OK end the
                                    // upload.
                                    if (repeatCounter >= maxStatusRequests)
                                    {
                                        resetCounter += 1;

                                        if (resetCounter > 3)
                                        {
                                            stateCommunication = "SEND_ERROR";
                                            send_status = true;
                                            repeatCounter = 0;
                                        }
                                        else
                                        {
                                            stateCommunication = stateCommunicationRetry;
                                            repeatCounter = 0;
                                            secondaryCounter = 0;
                                            // Network mode restarts its ID sweep from 1, so IDs
                                            // that already answered are asked again.
                                            activeNetwId = 1;
                                        }
                                    }

                                    break;
                                }

                            case "SEND_HEADER":
                                {
                                    // Chunk 0 holds the 16 header bytes read by GetFileInChunks.
                                    if (zalvatiaDriver.SendFirmwareHeader(activeModuleId, dataToSend[0]) == true)
                                    {

                                        stateCommunication = "GET_RESPONSE";
                                        stateCommunicationNext = "SEND_DATA";
                                        stateCommunicationRetry = "SEND_HEADER";
                                        responseType = (byte)(ZalvatiaProtocol.FirmwareCmdId.FW_CMD_ID_HEADER);
                                        responseNo = 0;
                                        Thread.Sleep(10);
                                        repeatCounter = 0;
                                        secondaryCounter = 0;
                                        maxStatusRequests = MAX_STATUS_REQUESTS;
                                    }
                                    else
                                    {
                                        Thread.Sleep(10);
                                        secondaryCounter += 1;
                                    }

                                    // Ten failed header sends abort the upload.
                                    if (secondaryCounter >= MAX_DATA_LOST_PACKETS)
                                    {
                                        stateCommunication = "SEND_ERROR";
                                        send_status = true;
                                        repeatCounter = 0;
                                    }
                                    break;
                                }

                            case "SEND_DATA":

                                {

                                    // The last chunk was allocated at 128 bytes, so it is cut to
                                    // the real length before sending. On a retry the chunk already
                                    // has that length and the resize leaves it unchanged.
                                    if (packetCounter >= dataToSend.Length - 1)
                                    {
                                        Array.Resize(ref dataToSend[packetCounter], lastPackLength);
                                    }

                                    // Flashes the Tx box for about 15 ms as a traffic indicator.
                                    // The brush is built inside the dispatched action, on the UI
                                    // thread.
                                    Application.Current.Dispatcher.BeginInvoke(
                                  System.Windows.Threading.DispatcherPriority.Send,
                                  new Action(() =>
                                  {
                                      tBoxTx.Background = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#B0CAF0");
                                  }
                                  ));

                                    Thread.Sleep(15);

                                    Application.Current.Dispatcher.BeginInvoke(
                                 System.Windows.Threading.DispatcherPriority.Send,
                                 new Action(() =>
                                 {
                                     tBoxTx.Background = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#184180");
                                 }
                                 ));

                                    // Every chunk except the last, and a last chunk of exactly 128
                                    // bytes, goes out as a full chunk with its index. A shorter
                                    // last chunk goes out with its length instead.
                                    if (packetCounter < dataToSend.Length - 1)
                                    {
                                        dataSent = zalvatiaDriver.SendFirmwareDataType1(activeModuleId, dataToSend[packetCounter], packetCounter);
                                    }
                                    else
                                    {
                                        if (lastPackLength == MAX_CHUNK_SIZE)
                                        {
                                            dataSent = zalvatiaDriver.SendFirmwareDataType1(activeModuleId, dataToSend[packetCounter], packetCounter);
                                        }
                                        else
                                        {
                                            dataSent = zalvatiaDriver.SendFirmwareDataType2(activeModuleId, dataToSend[packetCounter], lastPackLength);

                                        }
                                    }


                                    // The chunk was sent, so wait for the matching acknowledgement
                                    // and resend this same chunk if it does not come.
                                    if (dataSent == true)
                                    {
                                        Dispatcher.BeginInvoke((Action)(() =>
                                        {
                                            SetInformation("Sending Data", packetCounter, dataToSend.Length);
                                        }));

                                        stateCommunication = "GET_RESPONSE";
                                        stateCommunicationRetry = "SEND_DATA";

                                        // Example with 4 chunks (header plus 3 data chunks, the
                                        // last one 44 bytes): chunks 1 and 2 expect the data code
                                        // with their index and return to SEND_DATA; chunk 3
                                        // expects the short-data code with 44 and then goes on to
                                        // SEND_FOOTER.
                                        if (packetCounter < dataToSend.Length - 1)
                                        {
                                            stateCommunicationNext = "SEND_DATA";
                                            responseType = (byte)(ZalvatiaProtocol.FirmwareCmdId.FW_CMD_ID_DATA1);
                                            responseNo = (UInt16)(packetCounter);
                                        }
                                        else
                                        {
                                            stateCommunicationNext = "SEND_FOOTER";

                                            if (lastPackLength == MAX_CHUNK_SIZE)
                                            {
                                                responseType = (byte)(ZalvatiaProtocol.FirmwareCmdId.FW_CMD_ID_DATA1);
                                                responseNo = (UInt16)(packetCounter);
                                            }
                                            else
                                            {
                                                responseType = (byte)(ZalvatiaProtocol.FirmwareCmdId.FW_CMD_ID_DATA2);
                                                responseNo = (UInt16)(lastPackLength);
                                            }
                                        }

                                        repeatCounter = 0;
                                        secondaryCounter = 0;
                                        maxStatusRequests = MAX_STATUS_REQUESTS;

                                        // Flashes the Rx box in the same way to show that the
                                        // chunk went out.
                                        Application.Current.Dispatcher.BeginInvoke(
                                     System.Windows.Threading.DispatcherPriority.Send,
                                     new Action(() =>
                                     {
                                         tBoxRx.Background = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#B0CAF0");
                                     }
                                     ));

                                        Thread.Sleep(15);

                                        Application.Current.Dispatcher.BeginInvoke(
                                     System.Windows.Threading.DispatcherPriority.Send,
                                     new Action(() =>
                                     {
                                         tBoxRx.Background = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#184180");
                                     }
                                     ));
                                        break;
                                    }
                                    
                                    if (dataSent == true)
                                    {
                                        break;
                                    }

                                    // The send failed. Count it and abort once more than
                                    // MAX_DATA_LOST_PACKETS sends have failed in a row.
                                    secondaryCounter += 1;

                                    if (secondaryCounter > MAX_DATA_LOST_PACKETS)
                                    {
                                        stateCommunication = "SEND_ERROR";
                                        send_status = true;
                                        secondaryCounter = 0;
                                    }


                                    break;
                                }
                            case "SEND_FOOTER":
                                {
                                    // An acknowledged footer leads to SEND_RESTART.
                                    if (zalvatiaDriver.SendFirmwareFooter(activeModuleId) == true)
                                    {
                                        stateCommunication = "GET_RESPONSE";
                                        stateCommunicationNext = "SEND_RESTART";
                                        stateCommunicationRetry = "SEND_FOOTER";
                                        responseType = (byte)(ZalvatiaProtocol.FirmwareCmdId.FW_CMD_ID_FOOTER);
                                        responseNo = 0;
                                        Thread.Sleep(10);
                                        repeatCounter = 0;
                                        maxStatusRequests = MAX_STATUS_REQUESTS;
                                    }
                                    else
                                    {
                                        Thread.Sleep(10);
                                        repeatCounter += 1;
                                    }

                                    if (repeatCounter >= MAX_STATUS_REQUESTS)
                                    {
                                        stateCommunication = "SEND_ERROR";
                                        send_status = true;
                                        repeatCounter = 0;
                                    }
                                    break;
                                }


                            case "SEND_ERROR":
                                {

                                    // Reports the abort to the device. Whether or not this send
                                    // succeeds, the run ends in COMPLETE with send_status set.
                                    if (zalvatiaDriver.SendFirmwareError(activeModuleId) == true)
                                    {
                                        stateCommunication = "COMPLETE";
                                        send_status = true;
                                        Thread.Sleep(10);
                                        repeatCounter = 0;
                                        maxStatusRequests = MAX_STATUS_REQUESTS;
                                    }
                                    else
                                    {
                                        Thread.Sleep(10);
                                        repeatCounter += 1;
                                    }

                                    if (repeatCounter >= MAX_STATUS_REQUESTS)
                                    {
                                        stateCommunication = "COMPLETE";
                                        send_status = true;
                                        repeatCounter = 0;
                                    }

                                    break;
                                }


                            case "SEND_RESTART":
                                {
                                    // A successful reset ends the run with send_status still
                                    // false, which is the only successful outcome. No
                                    // acknowledgement is awaited for the reset.
                                    if (zalvatiaDriver.SendFirmwareReset(activeModuleId) == true)
                                    {
                                        stateCommunication = "COMPLETE";
                                        Thread.Sleep(10);
                                        repeatCounter = 0;
                                        maxStatusRequests = MAX_STATUS_REQUESTS;
                                    }
                                    else
                                    {
                                        Thread.Sleep(10);
                                        repeatCounter += 1;
                                    }

                                    if (repeatCounter >= MAX_STATUS_REQUESTS)
                                    {
                                        stateCommunication = "COMPLETE";
                                        send_status = true;
                                        repeatCounter = 0;
                                    }
                                    break;
                                }
                            
                            case "COMPLETE":
                                {
                                    // Ends the while loop after this pass. The result stays on
                                    // screen for three seconds, then the status returns to Idle
                                    // and update mode is turned off.
                                    bootloaderFinished = true;
                                    if(send_status == true)
                                    {
                                        Dispatcher.BeginInvoke((Action)(() =>
                                        {
                                            SetInformation("Firmware update Failed!", dataToSend.Length, dataToSend.Length);
                                        }));
                                    }
                                    else
                                    {
                                        Dispatcher.BeginInvoke((Action)(() =>
                                        {
                                            SetInformation("Firmware update succesfully!", dataToSend.Length, dataToSend.Length);
                                        }));
                                    }
                                    Thread.Sleep(3000);
                                    Dispatcher.BeginInvoke((Action)(() =>
                                    {
                                        SetInformation("Idle", 0, dataToSend.Length);
                                    }));

                                    Dispatcher.BeginInvoke((Action)(() =>
                                    {
                                        SetFirmwareMode(this, (byte)UpdateMode.OFF);
                                    }));

                                    break;
                                }



                        }
                    }
                    catch
                    {
                        // Any exception turns the next pass into COMPLETE with a failure result.
                        stateCommunication = "COMPLETE";
                        send_status = true;
                        Thread.Sleep(100);
                        Dispatcher.BeginInvoke((Action)(() =>
                        {
                            SetFirmwareMode(this, (byte)UpdateMode.OFF);
                        }));
                    
                    }

                }

                // Restarts the polling loop if it has exited, then hands the link back by clearing
                // needInterface and pulsing while still holding the lock.
                isTaskRunning = true;
                if (modbusTask.IsCompleted)
                {
                    modbusTask = Task.Factory.StartNew(() => ModbusCommunication());

                }
                // Restores the 100 ms read timeout for the polling loop.
                bmsInterface.SetReadTimeout(100);

                needInterface = false;
                Monitor.Pulse(_interfaceLocker);
            }
        }


        /// <summary>
        /// Shows a status text and a progress percentage of curPack out of totPacks, clamped to
        /// 0..100. For example, chunk 50 of 200 gives 25. With totPacks 0 the bar is reset to its
        /// minimum.
        /// </summary>
        private void SetInformation(string infoString, int curPack, int totPacks)
        {
            lblBootloaderStatus.Dispatcher.BeginInvoke((Action)(() =>
            {
                lblBootloaderStatus.Content = "Status: " + infoString;
            }));
            if (totPacks != 0)
            {
                float barValue = (float)(((float)(curPack) / (float)totPacks) * 100);
                if (barValue > 100)
                {
                    barValue = 100;
                }
                else if (barValue < 0)
                {
                    barValue = 0;
                }
                pBarBootloaderStatus.Dispatcher.BeginInvoke((Action)(() =>
                {
                    pBarBootloaderStatus.Value = (int)barValue;
                }));
            }
            else
            {
                pBarBootloaderStatus.Dispatcher.BeginInvoke((Action)(() =>
                {
                    pBarBootloaderStatus.Value = pBarBootloaderStatus.Minimum;
                }));
            }
        }


        /// <summary>
        /// Locks (true) or unlocks (false) every control that could start a conflicting operation
        /// while the bootloader runs. Both paths end with InitAfterBmsConnected, so the next
        /// connection reads the device from scratch.
        /// </summary>
        private void SetUpdateMode(bool isEabledUpdate)
        {
            if (isEabledUpdate == true)
            {
                updateInProgress = true; // used to show that tab updating is in progress

                btnUpdateFirmware.IsEnabled = false;
                btnResetBMS0.IsEnabled = false;
                btnResetBMS1.IsEnabled = false;
                btnSyncNetwork.IsEnabled = false;
                btnLoadSett0.IsEnabled = false;
                btnSaveSett0.IsEnabled = false;
                btnUploadSett2.IsEnabled = false;
                btnUploadSett0.IsEnabled = false;
                rBFwActiveId.IsEnabled = false;
                rBFwNetwork.IsEnabled = false;
                txtFwNetwork.IsEnabled = false;
                rBCtrlActiveId.IsEnabled = false;
                rBCtrlNetwork.IsEnabled = false;
                btnBalOn.IsEnabled = false;
                btnBalOff.IsEnabled = false;
                btnDO1On.IsEnabled = false;
                btnDO1Off.IsEnabled = false;
                btnDO2On.IsEnabled = false;
                btnDO2Off.IsEnabled = false;

                btnActiveIdL1.IsEnabled = false;
                btnActiveIdR1.IsEnabled = false;
                btnActiveIdL2.IsEnabled = false;
                btnActiveIdR2.IsEnabled = false;
                btnActiveIdL3.IsEnabled = false;
                btnActiveIdR3.IsEnabled = false;
                btnActiveIdL4.IsEnabled = false;
                btnActiveIdR4.IsEnabled = false;

                cBoxEnableIdConfiguration.IsEnabled = false;
                btnGetTargetId.IsEnabled = false;
                txtTargetId.IsEnabled = false;
                txtNewId.IsEnabled = false;
                btnSetTargetId.IsEnabled = false;


                // Stays until GUITimer_tick or a refresh writes a new state.
                lblOnlineStatus.Content = " In Bootloader";
                lblOnlineStatus2.Content = " In Bootloader";
                lblFirmwareVersion.Text = "-- --";

                InitAfterBmsConnected();

            }
            else
            {
                btnUpdateFirmware.IsEnabled = true;
                btnResetBMS0.IsEnabled = true;
                btnResetBMS1.IsEnabled = true;
                btnSyncNetwork.IsEnabled = true;

                btnLoadSett0.IsEnabled = true;
                btnSaveSett0.IsEnabled = true;
                btnUploadSett2.IsEnabled = true;
                btnUploadSett0.IsEnabled = true;

                rBFwActiveId.IsEnabled = true;
                rBFwNetwork.IsEnabled = true;

                rBCtrlActiveId.IsEnabled = true;
                rBCtrlNetwork.IsEnabled = true;

                btnBalOn.IsEnabled = true;
                btnBalOff.IsEnabled = true;
                btnDO1On.IsEnabled = true;
                btnDO1Off.IsEnabled = true;
                btnDO2On.IsEnabled = true;
                btnDO2Off.IsEnabled = true;

                btnActiveIdL1.IsEnabled = true;
                btnActiveIdR1.IsEnabled = true;
                btnActiveIdL2.IsEnabled = true;
                btnActiveIdR2.IsEnabled = true;
                btnActiveIdL3.IsEnabled = true;
                btnActiveIdR3.IsEnabled = true;
                btnActiveIdL4.IsEnabled = true;
                btnActiveIdR4.IsEnabled = true;

                cBoxEnableIdConfiguration.IsEnabled = true;
                // The ID configuration controls come back only when a real port is chosen (index 0
                // of cbComPort is excluded) and ID configuration mode is on.
                if (cbComPort.SelectedIndex != 0 && cBoxEnableIdConfiguration.IsChecked == true)
                {
                    btnGetTargetId.IsEnabled = true;
                    txtTargetId.IsEnabled = true;
                    txtNewId.IsEnabled = true;
                    btnSetTargetId.IsEnabled = true;
                    txtTargetId.Background = System.Windows.Media.Brushes.White;
                    txtTargetId.Foreground = System.Windows.Media.Brushes.Black;
                    txtNewId.Background = System.Windows.Media.Brushes.White;
                    txtNewId.Foreground = System.Windows.Media.Brushes.Black;
                }
                else
                {
                    btnGetTargetId.IsEnabled = false;
                    txtTargetId.IsEnabled = false;
                    txtNewId.IsEnabled = false;
                    btnSetTargetId.IsEnabled = false;
                    txtTargetId.Background = System.Windows.Media.Brushes.White;
                    txtTargetId.Foreground = System.Windows.Media.Brushes.Gray;
                    txtNewId.Background = System.Windows.Media.Brushes.White;
                    txtNewId.Foreground = System.Windows.Media.Brushes.Gray;
                }

                // The node-count box is usable only when network upload is selected.
                if (rBFwNetwork.IsChecked == true)
                    txtFwNetwork.IsEnabled = true;
                else
                    txtFwNetwork.IsEnabled = false;

                InitAfterBmsConnected();
            }
        }


        /// <summary>
        /// Maps UpdateMode.ON and UpdateMode.OFF to SetUpdateMode; any other value does nothing.
        /// </summary>
        private void SetFirmwareMode(Window mainForm, byte mode)
        {
            if (mode == (byte)UpdateMode.OFF)
            {
                SetUpdateMode(false);
            }
            else if (mode == (byte)UpdateMode.ON)
            {
                SetUpdateMode(true);
            }
        }

        /// <summary>
        /// Opens Windows Device Manager. GUITimer_tick attaches this handler to the status labels
        /// only while the interface is NotInitialised.
        /// </summary>
        private void LblComStatus_Click(object sender, EventArgs e)
        {
            Process.Start("devmgmt.msc");
        }

        /// <summary>
        /// Jumps to the fourth tab. Marking the event handled stops it from reaching parent
        /// handlers.
        /// </summary>
        private void LblScadaName_Click(object sender, MouseButtonEventArgs e)
        {

            this.tConMainNew.SelectedIndex = 3;
            e.Handled = true;
        }


        /// <summary>
        /// Jumps to the second tab, which the tab-change handler maps to the settings block.
        /// </summary>
        private void LblLiveStatus_Click(object sender, MouseButtonEventArgs e)
        {
            this.tConMainNew.SelectedIndex = 1;
            e.Handled = true;
        }

        /// <summary>
        /// Runs on focus. It pauses settings refresh from the device and remembers the current
        /// number, so SettingstextBoxLeave can detect a change or revert. A comma counts as a
        /// decimal point, so '3,65' is stored as 3.65. An empty box, or one holding only spaces,
        /// leaves the old value.
        /// </summary>
        private void SettingstextBoxEnter(object sender, RoutedEventArgs e)
        {
            settingsFetchFromBmsStoped = true;
            if (sender is TextBox && !string.IsNullOrEmpty(((TextBox)sender).Text.Replace(" ", "")))
            {
                activeTextBoxValue = Double.Parse(((TextBox)sender).Text.Replace(",", "."), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                               NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo);
                settingsChanged = true;
            }
        }

        /// <summary>
        /// Lets digits, numpad digits, minus, comma, period, Decimal and Oem102 through. Any other
        /// key, Backspace and arrows included, is marked handled and also pauses settings refresh.
        /// </summary>
        private void KeyPress_Callback(object sender, System.EventArgs e)
        {
            KeyEventArgs check = e as KeyEventArgs;
            if (check.Key == Key.Oem102 || (check.Key >= Key.D0 && check.Key <= Key.D9) || (check.Key >= Key.NumPad0 && check.Key <= Key.NumPad9) || check.Key == Key.Subtract || check.Key == Key.OemComma || check.Key == Key.OemMinus || check.Key == Key.OemPeriod || check.Key == Key.Decimal)
            {
                check.Handled = false;
            }
            else
            {
                check.Handled = true;
                settingsFetchFromBmsStoped = true;
            }

            // Return moves focus to the upload button, which makes the box lose focus and run
            // SettingstextBoxLeave.
            if (check.Key == Key.Return)
            {
                btnUploadSett0.Focus();
            }


        }

        /// <summary>
        /// On the first click into an unfocused settings box, selects all of its text and focuses
        /// it.
        /// </summary>
        private void SelectAll(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is TextBox))
            {
                return;
            }

            if (!((sender as TextBox).IsKeyboardFocusWithin))
            {
                (sender as TextBox).SelectAll();
                // Handling the click keeps it from placing the caret and undoing the selection.
                e.Handled = true;
                (sender as TextBox).Focus();
            }
        }

        /// <summary>
        /// Runs on focus loss, and ProcessConfigLine calls it directly. It checks the number
        /// against the device limits, colours the box and marks the field as user-set when the
        /// value changed. Out-of-range values get the warning colours and, except during a file
        /// load, are put back to the value from focus time one second later by BlinkTimer_tick.
        /// Empty, '-' and unknown fields revert at once. Parse errors are swallowed.
        /// </summary>
        private void SettingstextBoxLeave(object sender, EventArgs e)
        {
            String numberText = ((TextBox)sender).Text.Replace(" ", "");
            RegisterQuattro regElement;
            try
            {

                // '-' is what FillEmptySettingsWindow writes when no device values are shown.
                if ((numberText != "-") && (!string.IsNullOrEmpty(numberText)))
                {
                    double newTextBoxValue = Double.Parse(((TextBox)sender).Text.Replace(",", "."), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                                      NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo);
                    TextBox txBox = (TextBox)sender;
                    double val_min = 0;
                    double val_max = 0;



                    // Only fields in settingsFields have limits. Until the device limits arrive
                    // they are 0..0, so any non-zero value counts as out of range.
                    if (GetAlowedMinMax(txBox.Name.ToString(), ref val_min, ref val_max) == true)
                    {
                        if (newTextBoxValue < val_min || newTextBoxValue > val_max)
                        {
                            ((TextBox)sender).Background = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#D06709");
                            ((TextBox)sender).Foreground = System.Windows.Media.Brushes.White;
                            // During a file load the out-of-range value stays, so the user can see
                            // and correct it.
                            if (configLoadFromFile == false)
                            {
                                SetTextBoxBlink((TextBox)sender, 1000, activeTextBoxValue);
                            }

                        }
                        else if (newTextBoxValue != activeTextBoxValue && settingsChanged == true)
                        {
                            settingsChanged = false;
                            ((TextBox)sender).Background = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#184180");
                            ((TextBox)sender).Foreground = System.Windows.Media.Brushes.White;
                            regElement = settingsFields[txBox.Name];
                            regElement.registerComboBoxState = ComboBoxState_e.ValueSetByUser;
                            settingsFields[txBox.Name] = regElement;
                            lblConfigurationStatus.Content = "Status: Configuration edited by user";

                        }
                        else
                        {
                            ((TextBox)sender).Background = System.Windows.Media.Brushes.White;
                            ((TextBox)sender).Foreground = System.Windows.Media.Brushes.Black;
                            CommonFunctions.DebugPrint("activeTextBoxValue not set or = newTextBoxValue or settingsChanged = false");
                        }


                    }
                    else
                    {
                        ((TextBox)sender).Text = activeTextBoxValue.ToString();
                        ((TextBox)sender).Background = System.Windows.Media.Brushes.White;
                        ((TextBox)sender).Foreground = System.Windows.Media.Brushes.Black;
                        CommonFunctions.DebugPrint("Units not selected");
                    }

                }
                else
                {
                    ((TextBox)sender).Text = activeTextBoxValue.ToString();
                    ((TextBox)sender).Background = System.Windows.Media.Brushes.White;
                    ((TextBox)sender).Foreground = System.Windows.Media.Brushes.Black;
                    CommonFunctions.DebugPrint("TextBox empty or /'-/'");
                }
                // Re-runs every range check and rebuilds the tooltips, which refreshes the
                // wrongSettingsTxBoxSelected flag that the upload checks.
                if (configLoadFromFile == true || firstSettingsRead == true)
                {
                    ReportWrongSelectedTxBoxSettings();
                    SetSettingsToolTips();
                }
            }
            catch (Exception ex)
            {
                string error = ex.Message;
            }
        }

        /// <summary>
        /// Remembers the module ID in the box at focus time.
        /// </summary>
        private void IdTextBoxEnter(object sender, RoutedEventArgs e)
        {

            TextBox txBox = (TextBox)sender;
            if (sender is TextBox && !string.IsNullOrEmpty(txBox.Text.Replace(" ", "")))
            {
                idActiveTextBoxValue = ushort.Parse(txBox.Text, System.Globalization.NumberStyles.Number, System.Globalization.NumberFormatInfo.InvariantInfo);
            }
        }

        /// <summary>
        /// Filters key presses in the ID boxes by computing the value the box would hold with the
        /// digit appended: current text × 10 + digit. Example: text '2' and key 5 give 25, which is
        /// above MAX_MODULE_ID, so the text becomes '20' and the key is swallowed. In txtNewId a
        /// result of 0 becomes '1'. Every non-digit key is swallowed.
        /// </summary>
        private void IdTargetKeyPressCallback(object sender, System.EventArgs e)
        {
            KeyEventArgs check = e as KeyEventArgs;
            TextBox txBox = (TextBox)sender;
            // Oem102 passes the filter but adds no digit.
            if (check.Key == Key.Oem102 || (check.Key >= Key.D0 && check.Key <= Key.D9) || (check.Key >= Key.NumPad0 && check.Key <= Key.NumPad9))
            {

                ushort tempNmbr = 0;
                if (!string.IsNullOrEmpty(txBox.Text))
                {
                    tempNmbr = ushort.Parse(txBox.Text, System.Globalization.NumberStyles.Number, System.Globalization.NumberFormatInfo.InvariantInfo);
                    tempNmbr *= 10;

                }

                if (check.Key >= Key.D0 && check.Key <= Key.D9)
                {
                    tempNmbr += (ushort)(check.Key - Key.D0);
                }
                else if (check.Key >= Key.NumPad0 && check.Key <= Key.NumPad9)
                {
                    tempNmbr += (ushort)(check.Key - Key.NumPad0);
                }

                if(tempNmbr > MAX_MODULE_ID)
                {
                    tempNmbr = MAX_MODULE_ID;
                    txBox.Text = tempNmbr.ToString();
                    check.Handled = true;

                }
                else if(tempNmbr < 1 &&  txBox.Name == "txtNewId")
                {
                    tempNmbr = 1;
                    txBox.Text = tempNmbr.ToString();
                    check.Handled = true;
                }
                else
                {
                    check.Handled = false;
                }
            }
            else
            {
                check.Handled = true;
            }

            // Return also moves focus to the set button.
            if (check.Key == Key.Return)
            {
                btnSetTargetId.Focus();
            }
        }

        /// <summary>
        /// On focus loss, clamps the ID to MAX_MODULE_ID (and txtNewId to at least 1) and shows it
        /// in the edited colours. An empty box gets back its value from focus time.
        /// </summary>
        private void IdTextBoxLeave(object sender, EventArgs e)
        {
            String numberText = ((TextBox)sender).Text.Replace(" ", "");
            try
            {
                if (!string.IsNullOrEmpty(numberText))
                {
                    ushort newTextBoxValue = ushort.Parse(((TextBox)sender).Text, System.Globalization.NumberStyles.Number, System.Globalization.NumberFormatInfo.InvariantInfo);

                    if (newTextBoxValue > MAX_MODULE_ID)
                    {
                        TextBox txBox = (TextBox)sender;
                        txBox.Text = MAX_MODULE_ID.ToString();
                    }
                    else if (newTextBoxValue < 1 && ((TextBox)sender).Name == "txtNewId")
                    {
                        ((TextBox)sender).Text = "1";
                    }

                    ((TextBox)sender).Background = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#184180");
                    ((TextBox)sender).Foreground = System.Windows.Media.Brushes.White;
                }
                else
                {
                    ((TextBox)sender).Text = idActiveTextBoxValue.ToString();
                }


            }
            catch (Exception ex)
            {
                string error = ex.Message;
            }
        }

        /// <summary>
        /// Remembers the node count in the box at focus time.
        /// </summary>
        private void FwTextBoxEnter(object sender, RoutedEventArgs e)
        {

            TextBox txBox = (TextBox)sender;
            if (sender is TextBox && !string.IsNullOrEmpty(txBox.Text.Replace(" ", "")))
            {
                FwActiveTextBoxValue = ushort.Parse(txBox.Text, System.Globalization.NumberStyles.Number, System.Globalization.NumberFormatInfo.InvariantInfo);
            }
        }


        /// <summary>
        /// Same digit filter as the ID boxes, but for the network node count, which is kept in
        /// 2..MAX_MODULE_ID. Example: an empty box and key 1 give 1, which is below 2, so the text
        /// becomes '2' and the key is swallowed. Return moves focus to the update button.
        /// </summary>
        private void FwTargetKeyPressCallback(object sender, System.EventArgs e)
        {
            KeyEventArgs check = e as KeyEventArgs;
            TextBox txBox = (TextBox)sender;
            if (check.Key == Key.Oem102 || (check.Key >= Key.D0 && check.Key <= Key.D9) || (check.Key >= Key.NumPad0 && check.Key <= Key.NumPad9))
            {

                ushort tempNmbr = 0;
                if (!string.IsNullOrEmpty(txBox.Text))
                {
                    tempNmbr = ushort.Parse(txBox.Text, System.Globalization.NumberStyles.Number, System.Globalization.NumberFormatInfo.InvariantInfo);
                    tempNmbr *= 10;

                }

                if (check.Key >= Key.D0 && check.Key <= Key.D9)
                {
                    tempNmbr += (ushort)(check.Key - Key.D0);
                }
                else if (check.Key >= Key.NumPad0 && check.Key <= Key.NumPad9)
                {
                    tempNmbr += (ushort)(check.Key - Key.NumPad0);
                }

                if (tempNmbr > MAX_MODULE_ID)
                {
                    tempNmbr = MAX_MODULE_ID;
                    txBox.Text = tempNmbr.ToString();
                    check.Handled = true;

                }
                else if (tempNmbr < 2)
                {
                    tempNmbr = 2;
                    txBox.Text = tempNmbr.ToString();
                    check.Handled = true;
                }
                else
                {
                    check.Handled = false;
                }
            }
            else
            {
                check.Handled = true;
            }

            if (check.Key == Key.Return)
            {
                btnUpdateFirmware.Focus();
            }
        }

        /// <summary>
        /// On focus loss, clamps the node count to 2..MAX_MODULE_ID and shows it in the edited
        /// colours. An empty box gets back its value from focus time.
        /// </summary>
        private void FwTextBoxLeave(object sender, EventArgs e)
        {
            String numberText = ((TextBox)sender).Text.Replace(" ", "");
            try
            {
                if (!string.IsNullOrEmpty(numberText))
                {
                    ushort newTextBoxValue = ushort.Parse(((TextBox)sender).Text, System.Globalization.NumberStyles.Number, System.Globalization.NumberFormatInfo.InvariantInfo);

                    if (newTextBoxValue > MAX_MODULE_ID)
                    {
                        TextBox txBox = (TextBox)sender;
                        txBox.Text = MAX_MODULE_ID.ToString();
                    }
                    else if (newTextBoxValue < 2)
                    {
                        ((TextBox)sender).Text = "2";
                    }

                    ((TextBox)sender).Background = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#184180");
                    ((TextBox)sender).Foreground = System.Windows.Media.Brushes.White;
                }
                else
                {
                    ((TextBox)sender).Text = FwActiveTextBoxValue.ToString();
                }
            }
            catch (Exception ex)
            {
                string error = ex.Message;
            }
        }


        /// <summary>
        /// Runs before the user picks from a settings combobox, and ProcessConfigLine calls it too.
        /// Once settings have been read, it pauses device refresh. For a known settings combobox it
        /// remembers the current key, or an empty string when nothing is selected, for
        /// UpdateCombobox's no-change test.
        /// </summary>
        private void PeripheralsComboBoxClick(object sender, EventArgs e)
        {
            ComboBox box = (ComboBox)sender;
            if (firstSettingsRead == true)
            {
                settingsFetchFromBmsStoped = true;
            }

            if (SettingsComboboxes.ContainsKey(box.Name))
            {
                if (box.SelectedItem != null)
                {
                    this.oldPeripheralsComboBoxValue = ((KeyValuePair<String, ZalvatiaComboBoxItem>)box.SelectedItem).Key;
                }
                else
                {
                    this.oldPeripheralsComboBoxValue = "";
                }
            }
        }

        /// <summary>
        /// While the pointer is over the box its text turns black. The previous brush is saved for
        /// the mouse-leave handler.
        /// </summary>
        private void CbTemperatureSensorTypeMouseEnter(object sender, EventArgs e)
        {
            ComboBox box = (ComboBox)sender;
            cbTemperatureSensorTypeTxtColor = box.Foreground;
            box.Foreground = System.Windows.Media.Brushes.Black;
        }

        private void CbTemperatureSensorTypeMouseLeave(object sender, EventArgs e)
        {
            ComboBox box = (ComboBox)sender;
            box.Foreground = cbTemperatureSensorTypeTxtColor;
        }

        private void CbTemperatureSensorModeMouseEnter(object sender, EventArgs e)
        {
            ComboBox box = (ComboBox)sender;
            cbTemperatureSensorModeTxtColor = box.Foreground;
            box.Foreground = System.Windows.Media.Brushes.Black;
        }

        private void CbTemperatureSensorModeMouseLeave(object sender, EventArgs e)
        {
            ComboBox box = (ComboBox)sender;
            box.Foreground = cbTemperatureSensorModeTxtColor;
        }




        private void CbContinuousBalancingMouseEnter(object sender, EventArgs e)
        {
            ComboBox box = (ComboBox)sender;
            cbContinuousBalancingTxtColor = box.Foreground;
            box.Foreground = System.Windows.Media.Brushes.Black;
        }

        private void CbContinuousBalancingMouseLeave(object sender, EventArgs e)
        {
            ComboBox box = (ComboBox)sender;
            box.Foreground = cbContinuousBalancingTxtColor;
        }


        /// <summary>
        /// Opening the port list stops the polling loop (blocking until it exits), closes the port
        /// and rescans the available ports into the list.
        /// </summary>
        private void PortManualDropDownOpened(object sender, EventArgs e)
        {
            ComboBox portManual = (ComboBox)sender;

            isTaskRunning = false;
            modbusTask.Wait();
            bmsInterface.Close(false);

            // Shows 'Disconnected' unless a scan message is already up or ID configuration mode
            // owns the label.
            if (!lblComStatus.Content.ToString().Equals("Scanning Ports...") && cBoxEnableIdConfiguration.IsChecked != true)
            {
                lblComStatus.Content = "Disconnected";
            }

            bmsInterface.ManualSearchForInterface(portManual);
        }

        /// <summary>
        /// Stores the chosen port for the interface, enables the ID tools when a real port is
        /// chosen in ID configuration mode, and restarts polling unless that mode is on.
        /// </summary>
        private void PortManualDropDownClosed(object sender, EventArgs e)
        {
            ComboBox portManual = (ComboBox)sender;
            bmsInterface.manuaPortSelected = portManual.Text;

            if (portManual.SelectedIndex != 0 && cBoxEnableIdConfiguration.IsChecked == true)
            {
                btnGetTargetId.IsEnabled = true;
                txtTargetId.IsEnabled = true;
                txtNewId.IsEnabled = true;
                btnSetTargetId.IsEnabled = true;
                txtTargetId.Background = System.Windows.Media.Brushes.White;
                txtTargetId.Foreground = System.Windows.Media.Brushes.Black;
                txtNewId.Background = System.Windows.Media.Brushes.White;
                txtNewId.Foreground = System.Windows.Media.Brushes.Black;
            }
            else
            {
                btnGetTargetId.IsEnabled = false;
                txtTargetId.IsEnabled = false;
                txtNewId.IsEnabled = false;
                btnSetTargetId.IsEnabled = false;
                txtTargetId.Background = System.Windows.Media.Brushes.White;
                txtTargetId.Foreground = System.Windows.Media.Brushes.Gray;
                txtNewId.Background = System.Windows.Media.Brushes.White;
                txtNewId.Foreground = System.Windows.Media.Brushes.Gray;
            }

            if (cBoxEnableIdConfiguration.IsChecked == false)
            {
                isTaskRunning = true;
                // A new task starts only if the old one has finished; a loop that is still running
                // just continues with the flag set again.
                if (modbusTask.IsCompleted)
                {
                    modbusTask = Task.Factory.StartNew(() => ModbusCommunication());

                }
            }
        }

        /// <summary>
        /// Handles a selection change in a settings combobox. It records the edit, shows the
        /// user-edit status while refresh is paused, and during a file load re-runs every check.
        /// </summary>
        private void PeripheralsSettingsChanged(object sender, EventArgs e)
        {
            if (sender is ComboBox)
            {
                ComboBox cmbBox = sender as ComboBox;
                UpdateCombobox(ComboBoxState_e.ValueSetByUser, cmbBox);
                if (settingsFetchFromBmsStoped == true  && cmbBox.SelectedItem != null)
                {
                    // SettingsViewUpdated is one of the states in which the active-tab read may
                    // take in a new settings block.
                    settingsState = SettingsState_e.SettingsViewUpdated;
                    lblConfigurationStatus.Content = "Status: Configuration edited by user";

                }

                if (configLoadFromFile == true)
                {
                    ReportWrongSelectedComboSettings();
                    ReportWrongSelectedTxBoxSettings();
                    SetSettingsToolTips();
                }
            }
        }



        /// <summary>
        /// Applies a combobox selection change. Picking the same key as before the list opened only
        /// resumes device refresh. Otherwise, while refresh is paused, the field is marked with
        /// editedBy and the box gets the edited colours. Its saved hover brush becomes white, so
        /// the mouse-leave handler keeps the text readable on the edited background.
        /// </summary>
        public void UpdateCombobox(ComboBoxState_e editedBy, ComboBox box)
        {
            if (box.SelectedItem != null)
            {
                if (((KeyValuePair<String, ZalvatiaComboBoxItem>)box.SelectedItem).Key == this.oldPeripheralsComboBoxValue)
                {
                    this.settingsFetchFromBmsStoped = false;
                    return;
                }

                if (this.settingsFetchFromBmsStoped == true)
                {
                    RegisterQuattro editedTextBox = settingsFields[box.Name];
                    editedTextBox.registerComboBoxState = editedBy;
                    settingsFields[box.Name] = editedTextBox;
                    box.Background = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#184180");
                    box.Foreground = System.Windows.Media.Brushes.White;
                    String comboboxName = box.Name;
                    switch (comboboxName)
                    {
                        case "cbTemperatureSensorType":
                            this.cbTemperatureSensorTypeTxtColor = System.Windows.Media.Brushes.White;
                            break;
                        case "cbTemperatureSensorMode":
                            this.cbTemperatureSensorModeTxtColor = System.Windows.Media.Brushes.White;
                            break;
                        case "cbContinuousBalancing":
                            this.cbContinuousBalancingTxtColor = System.Windows.Media.Brushes.White;
                            break;
                        default:
                            break;
                    }

                }


            }
            
        }


        /// <summary>
        /// Uploads every settings field to the active module (upload buttons 0 and 2) or to all
        /// modules (buttons 1 and 3). It needs an open port, a completed first read and no flagged
        /// field. The UI thread raises needInterface, waits until the polling loop parks itself,
        /// takes the lock and sends the address/value list. It then forces a full re-read and hands
        /// the link back with a pulse.
        /// </summary>
        private void BtnUploadSettingsClick(object sender, EventArgs e)
        {
            Button clickedButton = sender as Button;
            settingsFetchFromBmsStoped = true;
            if (bmsInterface.IsOpen && firstSettingsRead == true)
            {

                if (wrongSettingsComboSelected == false && wrongSettingsTxBoxSelected == false)
                {
                    // Cleared only on this success path, so refresh stays paused after an upload
                    // attempt that fails during a file load.
                    configLoadFromFile = false;

                    try
                    {
                        needInterface = true;
                        // Blocks until the polling loop signals that it has reached its parking
                        // point. The loop then waits in Monitor.Wait, which lets this thread take
                        // the lock.
                        interfaceCanBeUsed.WaitOne();
                        lock (_interfaceLocker)
                        {
                            Thread.Sleep(20);
                            
                            int regsToBeSent = 0;
                            activeSettingsFields.Clear();
                            foreach (String key in settingsFields.Keys)
                            {
                                activeSettingsFields.Add(key);
                            }

                            // regsToBeSent returns the number of words in txBuffer, two per
                            // single-register field. All 20 fields give 40, which fits the byte
                            // cast below.
                            FillSmartModbusTransmitBuf13(1, ref txBuffer, activeSettingsFields, ref regsToBeSent);
                            if (regsToBeSent != 0)
                            {
                                // Buttons 0 and 2 address the active module; buttons 1 and 3
                                // broadcast the same list to every module.
                                if (clickedButton.Name == btnUploadSett0.Name || clickedButton.Name == btnUploadSett2.Name)
                                {
                                    modbusDriver.SendFc11_13(activeModuleId, 15, (byte)regsToBeSent, txBuffer, ref writeStatus);
                                }
                                else if(clickedButton.Name == btnUploadSett1.Name || clickedButton.Name == btnUploadSett3.Name)
                                {
                                    modbusDriver.SendFc11_13_Broadcast(15, (byte)regsToBeSent, txBuffer, ref writeStatus);
                                }

                                Thread.Sleep(20);
                            }


                            // Locks the settings controls until the re-read completes and
                            // FillSettingsWindow enables them again.
                            ControlSettingsOnCommunicationChanges(false);

                            // Makes the polling loop read identity, chart range, limits and
                            // settings again, so the view shows what the device actually stored.
                            MarkToUpdateSettingsMinMax();




                            DehighlightFields();

                            // Lets bad combobox values from the next read be reported again.
                            temperatureSensorTypeWarned = false;
                            temperatureSensorModeWarned = false;
                            continuousBalancingModeWarned = false;
                            lblConfigurationStatus.Content = "Status: Configuration uploaded to device";
                            isTaskRunning = true;
                            needInterface = false;
                            // Wakes the parked polling loop, which resumes once this block
                            // releases the lock.
                            Monitor.Pulse(_interfaceLocker);

                        }

                    }
                    catch
                    {
                        
                        MessageBox.Show("Something wrong, please check connection!", "Warning...", MessageBoxButton.OK);
                        isTaskRunning = true;
                        needInterface = false;
                        // Monitor.Pulse must be called while holding the lock.
                        lock (_interfaceLocker)
                        {
                            Monitor.Pulse(_interfaceLocker);
                        }
                        // Restarts the polling loop if it has exited.
                        if (modbusTask.IsCompleted)
                        {
                            modbusTask = Task.Factory.StartNew(() => ModbusCommunication());

                        }
                    }


                }
                else
                {
                    MessageBox.Show("Wrong settings. Make sure all settings are correct!", "Warning...", MessageBoxButton.OK);
                }
            }
            else
            {
                MessageBox.Show("Communication must be valid for uploading settings!", "Warning...", MessageBoxButton.OK);
            }

            Thread.Sleep(20);
            // Refresh stays paused only when an upload attempt failed during a file load, because
            // a successful upload clears configLoadFromFile.
            if (configLoadFromFile == false)
            {
                settingsFetchFromBmsStoped = false;
            }
            // Lets the next settings read from the device fill the view again.
            settingsState = SettingsState_e.SettingsBufferEmpty;
            Thread.Sleep(10);

        }

        /// <summary>
        /// ID configuration tool. It opens the chosen port directly (polling is stopped in this
        /// mode), calls ener.GetTargetID with 0, shows the reply and closes the port again. A reply
        /// in 1..MAX_MODULE_ID becomes the active ID on every tab. Any exception closes the port
        /// and reports a port error.
        /// </summary>
        private void BtnGetTargetIdClick(object sender, EventArgs e)
        {
            if (cbComPort.SelectedIndex != 0)
            {
                try
                {
                    if (bmsInterface.Open(cbComPort.Text))
                    {
                        byte rxId = 0;

                        // Lights the Tx box; SetTxBoxBlink lets BlinkTimer_tick restore it after
                        // 200 ms.
                        tBoxTx.Background = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#B0CAF0");
                        SetTxBoxBlink();
                        if (ener.GetTargetID(0, ref rxId))
                        {
                            tBoxRx.Background = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#B0CAF0");
                            SetRxBoxBlink();
                            txtTargetId.Text = rxId.ToString();
                            // Replies of 0 or above MAX_MODULE_ID are shown in the box but not
                            // adopted.
                            if (rxId > 0 && rxId <= MAX_MODULE_ID)
                            {
                                activeModuleId = rxId;
                                bmsInterface.moduleId = activeModuleId;
                                lblActiveId1.Content = "Active TinyAFE ID #" + activeModuleId.ToString();
                                lblActiveId2.Content = "Active TinyAFE ID #" + activeModuleId.ToString();
                                lblActiveId3.Content = "Active TinyAFE ID #" + activeModuleId.ToString();
                                lblActiveId4.Content = "Active TinyAFE ID #" + activeModuleId.ToString();
                                lblComStatus.Content = "Detected Module ID #" + activeModuleId.ToString();
                            }
                            else {
                                lblComStatus.Content = "Module ID Error!";
                            }
                        }
                        else
                        {
                            lblComStatus.Content = "Get Module ID CMD Error!";
                        }
                        bmsInterface.Close(false);

                    }
                    else
                    {
                        lblComStatus.Content = "COM Port Error!";

                    }
                }
                catch
                {
                    if (bmsInterface.IsOpen)
                    {
                        bmsInterface.Close(false);
                    }
                    lblComStatus.Content = "COM Port Error!";

                }
            }

        }

        /// <summary>
        /// Sends the new ID from txtNewId to the module whose ID is in txtTargetId, then closes the
        /// port. Both boxes must be non-empty. A value that does not fit a byte throws and is
        /// reported as a port error.
        /// </summary>
        private void BtnSetTargetIdClick(object sender, EventArgs e)
        {
            if (cbComPort.SelectedIndex != 0)
            {
                try
                {
                    if (bmsInterface.Open(cbComPort.Text))
                    {
                        if (!string.IsNullOrEmpty(txtTargetId.Text) && !string.IsNullOrEmpty(txtNewId.Text))
                        {
                            byte currentID = byte.Parse(txtTargetId.Text, System.Globalization.NumberStyles.Number, System.Globalization.NumberFormatInfo.InvariantInfo);
                            byte newId = byte.Parse(txtNewId.Text, System.Globalization.NumberStyles.Number, System.Globalization.NumberFormatInfo.InvariantInfo);

                            tBoxTx.Background = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#B0CAF0");
                            SetTxBoxBlink();
                            if (ener.SetTargetID(currentID, newId))
                            {
                                tBoxRx.Background = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#B0CAF0");
                                SetRxBoxBlink();
                                txtTargetId.Background = System.Windows.Media.Brushes.White;
                                txtTargetId.Foreground = System.Windows.Media.Brushes.Black;
                                txtNewId.Background = System.Windows.Media.Brushes.White;
                                txtNewId.Foreground = System.Windows.Media.Brushes.Black;
                                lblComStatus.Content = "Set Module ID #" + newId.ToString() + " [OK]";
                            }
                            else
                            {
                                lblComStatus.Content = "Set Module ID CMD Error!";
                            }

                            
                        }
                        bmsInterface.Close(false);
                    }
                    else
                    {
                        lblComStatus.Content = "COM Port Error!";
                    }
                }
                catch
                {
                    if (bmsInterface.IsOpen)
                    {
                        bmsInterface.Close(false);
                    }
                    lblComStatus.Content = "COM Port Error!";

                }
            }

        }

        /// <summary>
        /// Steps the active module ID up, wrapping from 20 to 1. It updates the interface and all
        /// four labels, then resets everything read from the previous module.
        /// </summary>
        private void IncreaseActiveId(object sender, EventArgs e)
        {
            if (activeModuleId < MAX_MODULE_ID)
            {
                activeModuleId++;
            }
            else
            {
                activeModuleId = 1;
            }

            bmsInterface.moduleId = activeModuleId;
            lblActiveId1.Content = "Active TinyAFE ID #" + activeModuleId.ToString();
            lblActiveId2.Content = "Active TinyAFE ID #" + activeModuleId.ToString();
            lblActiveId3.Content = "Active TinyAFE ID #" + activeModuleId.ToString();
            lblActiveId4.Content = "Active TinyAFE ID #" + activeModuleId.ToString();

            InitAfterActiveModuleChanged();

        }

        /// <summary>
        /// Steps the active module ID down, wrapping from 1 to 20. It then resets everything read
        /// from the previous module.
        /// </summary>
        private void DecreaseActiveId(object sender, EventArgs e)
        {
            if (activeModuleId > 1)
            {
                activeModuleId--;
            }
            else
            {
                activeModuleId = MAX_MODULE_ID;
            }

            bmsInterface.moduleId = activeModuleId;
            lblActiveId1.Content = "Active TinyAFE ID #" + activeModuleId.ToString();
            lblActiveId2.Content = "Active TinyAFE ID #" + activeModuleId.ToString();
            lblActiveId3.Content = "Active TinyAFE ID #" + activeModuleId.ToString();
            lblActiveId4.Content = "Active TinyAFE ID #" + activeModuleId.ToString();
            InitAfterActiveModuleChanged();
        }

        /// <summary>
        /// Clears edit and warning colours from every textbox and combobox in the two settings
        /// columns. Enabled controls get black text and disabled ones gray. Combobox backgrounds
        /// are cleared back to their style value rather than set to a colour. Errors are swallowed.
        /// </summary>
        private void DehighlightFields()
        {
            try
            {
                List<TextBox> textboxes = GetTabTextBoxes(grdSettingsRow1Column0);


                foreach (TextBox txBox in textboxes)
                {
                    txBox.Background = System.Windows.Media.Brushes.White;
                    if (txBox.IsEnabled == true)
                    {
                        txBox.Foreground = System.Windows.Media.Brushes.Black;
                    }
                    else
                    {
                        txBox.Foreground = System.Windows.Media.Brushes.Gray;
                    }
                }

                List<TextBox> textboxes1 = GetTabTextBoxes(grdSettingsRow1Column1);

                foreach (TextBox txBox in textboxes1)
                {
                    txBox.Background = System.Windows.Media.Brushes.White;
                    if (txBox.IsEnabled == true)
                    {
                        txBox.Foreground = System.Windows.Media.Brushes.Black;
                    }
                    else
                    {
                        txBox.Foreground = System.Windows.Media.Brushes.Gray;
                    }
                }


                List<ComboBox> comboboxes = GetTabComboBoxes(grdSettingsRow1Column0);

                foreach (ComboBox comBox in comboboxes)
                {
                    comBox.ClearValue(BackgroundProperty);
                    if (comBox.IsEnabled == true)
                    {
                        comBox.Foreground = System.Windows.Media.Brushes.Black;
                    }
                    else
                    {
                        comBox.Foreground = System.Windows.Media.Brushes.Gray;
                    }
                }

                List<ComboBox> comboboxes1 = GetTabComboBoxes(grdSettingsRow1Column1);

                foreach (ComboBox comBox in comboboxes1)
                {
                    comBox.ClearValue(BackgroundProperty);
                    if (comBox.IsEnabled == true)
                    {
                        comBox.Foreground = System.Windows.Media.Brushes.Black;
                    }
                    else
                    {
                        comBox.Foreground = System.Windows.Media.Brushes.Gray;
                    }
                }
            }
            catch(Exception ex)
            {
                string error = ex.Message;
            }
            
        }

        /// <summary>
        /// Starts a firmware upload. The file is split into chunks, and the target is either the
        /// active ID or, in network mode, address 0 with the node count from txtFwNetwork.
        /// BootloaderCom then runs on a new task. Cancelling the file dialog only makes sure
        /// polling runs.
        /// </summary>
        private void BtnUpdateFirmware_Click(object sender, EventArgs e)
        {
            openFirmwareDialog.Filter = "TinyAFE files (*.afe)|*.afe|All files (*.*)|*.*";

            int realCount = 0, lastCount = 0;
            byte activeId = 0;

            byte networkIds = 0;

            if (rBFwNetwork.IsChecked == true)
            {
                txtFwNetwork.IsEnabled = true;
                txtFwNetwork.Background = System.Windows.Media.Brushes.White;
                txtFwNetwork.Foreground = System.Windows.Media.Brushes.Black;
            }
            else
            {
                txtFwNetwork.IsEnabled = false;
                txtFwNetwork.Background = System.Windows.Media.Brushes.White;
                txtFwNetwork.Foreground = System.Windows.Media.Brushes.Gray;
            }

            // Allowed with an open port when settings have been read, or when the status label
            // already says ' In Bootloader', so a device in bootloader mode can be reprogrammed
            // without a settings read.
            if (bmsInterface.IsOpen && firstSettingsRead == true || (bmsInterface.IsOpen && lblOnlineStatus.Content.ToString().Equals(" In Bootloader")))
            {
                try
                {
                    // Initial array only; it is replaced by the one GetFileInChunks returns.
                    byte[][] ChoppedFile = new byte[MAX_CHUNK_COUNT][];

                    for (int ii = 0; ii < ChoppedFile.Length; ii++)
                    {
                        ChoppedFile[ii] = new byte[MAX_CHUNK_SIZE];
                    }

                    if (openFirmwareDialog.ShowDialog() == true)
                    {
                        // Blanks the settings view until the device is read again after the
                        // update.
                        restartStopSettings = true;
                        FillEmptySettingsWindow();
                        String fileName;
                        fileName = openFirmwareDialog.FileName;
                        ChoppedFile = GetFileInChunks(fileName, MAX_CHUNK_SIZE, MAX_CHUNK_COUNT, ref realCount, ref lastCount);
                        // Drops the unused pre-allocated chunks, so dataToSend.Length in
                        // BootloaderCom equals the header plus the data chunks.
                        Array.Resize(ref ChoppedFile, realCount);

                        if (rBFwActiveId.IsChecked == true)
                        {
                            activeId = bmsInterface.moduleId;
                            networkIds = 0;
                        }
                        else
                        {
                            // In network mode BootloaderCom addresses 0 and collects
                            // acknowledgements from IDs 1..networkIds. A non-numeric count throws
                            // and ends in the connection warning below.
                            activeId = 0;
                            networkIds = Byte.Parse(txtFwNetwork.Text, System.Globalization.NumberStyles.Number, System.Globalization.NumberFormatInfo.InvariantInfo);
                        }
                        // Applies after the first upload: it ends any previous run by setting its
                        // loop flag, waits for it, clears the flag and starts a new run. The very
                        // first upload skips this because bootloaderTask is still null.
                        if (bootloaderTask != null)
                        {
                            bootloaderFinished = true;
                            bootloaderTask.Wait();
                            bootloaderFinished = false;
                            bootloaderTask = Task.Factory.StartNew(() => BootloaderCom(activeId, networkIds, ChoppedFile, lastCount));
                        }

                        if (firstFirmwareUpdate)
                        {
                            firstFirmwareUpdate = false;
                            bootloaderTask = Task.Factory.StartNew(() => BootloaderCom(activeId, networkIds, ChoppedFile, lastCount));
                        }
                    }
                    else
                    {
                        // The dialog was cancelled, so polling is restarted if it has exited.
                        isTaskRunning = true;
                        if (modbusTask.IsCompleted)
                        {
                            modbusTask = Task.Factory.StartNew(() => ModbusCommunication());

                        }
                    }


                }

                catch
                {
                    MessageBox.Show("Something wrong, please check connection!", "Warning...", MessageBoxButton.OK);
                    isTaskRunning = true;
                    if (modbusTask.IsCompleted)
                    {
                        modbusTask = Task.Factory.StartNew(() => ModbusCommunication());

                    }
                }

                // Resumes device refresh for settings.
                settingsFetchFromBmsStoped = false;
            }
            else
            {
                MessageBox.Show("Communication must be valid for updating firmware!", "Warning...", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Queues a restart of the active module (reset button 0) or of all modules (button 1) for
        /// the polling loop. It then resets the chart to 1–4.8 V and clears everything read, so the
        /// device is read from scratch when it comes back.
        /// </summary>
        private void BtnResetBMS_Click(object sender, EventArgs e)
        {
            Button clickedButton = sender as Button;

            if (bmsInterface.IsOpen && firstSettingsRead == true)
            {
                if (clickedButton.Name == btnResetBMS0.Name)
                {
                    restartBmsFlag = true;
                }
                else if (clickedButton.Name == btnResetBMS1.Name)
                {
                    restartBmsBroadcastFlag = true;
                }

                restartInProgress = true;

                chartVoltages.SetMinMax(1.000, 4.80F);


                InitAfterBmsConnected();
                restartStopSettings = true;// this protects us from auto settings rewrite on broadcast reset
            }
            else
            {
                MessageBox.Show("Communication must be valid for restarting!", "Warning...", MessageBoxButton.OK);
            }

        }

        //get UI element with the same text as the one on FW
        private KeyValuePair<string, RegisterQuattro> GetElementByHeader(String header)
        {
            // Linear search by exact display text. When nothing matches it returns the default
            // pair, whose Key is null.
            foreach (KeyValuePair<string, RegisterQuattro> item in settingsFields)
            {
                if (item.Value.registerText.Equals(header))
                {
                    return item;
                }
            }

            return new KeyValuePair<string, RegisterQuattro>();
        }

        /// <summary>
        /// Reformats a value from a file with the field's number of decimals, so it can be compared
        /// with the box text. For example, '4' for a two-decimal field becomes '4.00'. Parsing and
        /// formatting both use the current culture. Fields not in settingsFields use the empty
        /// format, which is general formatting.
        /// </summary>
        private string FixParameterTextNumberFormat(string textboxName, string parameter)
        {
            String format = "";
            if (settingsFields.ContainsKey(textboxName))
            {
                format = "F" + settingsFields[textboxName].registerTBTnumberPrecision;
            }


            return Double.Parse(parameter).ToString(format);
        }

        /// <summary>
        /// Applies one 'display text: value' line from a configuration file. The text before the
        /// first colon must match a field's display text exactly; lines with no value or with
        /// unknown text are ignored. Textboxes get the value through the same enter and leave
        /// handlers a user would trigger, so it is range-checked and marked user-set. Comboboxes
        /// select the item whose key equals the value and are marked as loaded from file.
        /// </summary>
        private void ProcessConfigLine(string line)
        {
            string[] separator = { ":" };
            string[] tokens = line.Split(separator, StringSplitOptions.None);
            if ((tokens.Count() > 1) && (!string.IsNullOrEmpty(tokens[1].Trim())))
            {
                var comboItem = GetElementByHeader(tokens[0]);
                // A default pair means no field has this display text.
                if (!comboItem.Equals(default(KeyValuePair<string, RegisterQuattro>)))
                {
                    // Looks up the control by its name in the window's name scope.
                    object UIelement = gridLiveData.FindName(comboItem.Key);
                    if (UIelement != null)
                    {
                        if (UIelement is TextBox)
                        {
                            configLoadFromFile = true;
                            string tokenFix = FixParameterTextNumberFormat(((TextBox)UIelement).Name, tokens[1].Trim());
                            // Only a differing value is applied, so unchanged fields keep their
                            // state and colours.
                            if (!((TextBox)UIelement).Text.Trim().Equals(tokenFix, StringComparison.Ordinal))
                            {
                                RoutedEventArgs focusEvent = new RoutedEventArgs();
                                SettingstextBoxEnter((TextBox)UIelement, focusEvent);

                                ((TextBox)UIelement).Text = tokenFix;

                                //simulate lost focus
                                SettingstextBoxLeave(UIelement, null);
                            }
                        }
                        else if (UIelement is ComboBox)
                        {
                            ObservableDisableableDictionary itemSource = (ObservableDisableableDictionary)((ComboBox)UIelement).ItemsSource;
                            string itemKey = tokens[1].Trim();

                            // Records the current key first, as a click would, so UpdateCombobox
                            // can tell whether the value changed.
                            PeripheralsComboBoxClick(UIelement, null);

                            if (!this.oldPeripheralsComboBoxValue.Equals(itemKey, StringComparison.Ordinal))
                            {
                                // An unknown key yields the default pair, which the list does not
                                // contain, so nothing is selected.
                                KeyValuePair<string, ZalvatiaComboBoxItem> searchItem = itemSource.SingleOrDefault(p => p.Key == itemKey);
                                if (((ComboBox)UIelement).Items.Contains(searchItem))
                                {
                                    ((ComboBox)UIelement).SelectedItem = searchItem;
                                    //simulate item changed from GUI
                                    UpdateCombobox(ComboBoxState_e.ValueSetByFileLoad, (ComboBox)UIelement);
                                }
                            }

                            // Re-runs both validation passes and the tooltips, so the upload flags
                            // reflect the loaded values.
                            if (configLoadFromFile == true)
                            {
                                ReportWrongSelectedComboSettings();
                                ReportWrongSelectedTxBoxSettings();
                                SetSettingsToolTips();
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Reads a configuration file line by line into the settings controls. It needs an open
        /// port and a completed first read, so that limits and items are known. Nothing is sent to
        /// the device until the user uploads.
        /// </summary>
        private void BtnLoadSettingsClick(object sender, RoutedEventArgs e)
        {
            if (bmsInterface.IsOpen && firstSettingsRead == true)
            {
                String fileName;

                Microsoft.Win32.OpenFileDialog saveConfig = new Microsoft.Win32.OpenFileDialog
                {
                    FileName = "TinyAFE_Configuration",
                    DefaultExt = ".ecf",
                    Filter = "Configuration Files|*.ecf"
                };

                if (saveConfig.ShowDialog() == true)
                {
                    fileName = saveConfig.FileName;
                }
                else
                {
                    return;
                }

                try
                {
                    using (TextReader settingsFile = new StreamReader(fileName, false))
                    {
                        // Reads until the end of the file; each line is applied independently.
                        while (settingsFile.Peek() >= 0)
                        {
                            ProcessConfigLine(settingsFile.ReadLine());
                        }
                    }
                    lblConfigurationStatus.Content = "Status: Configuration loaded from file";
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Warning...", MessageBoxButton.OK);
                }
                // Rebuilds tooltips even when the file could not be read.
                SetSettingsToolTips();
            }
            else
            {
                string output = String.Format("Communication must be valid for loading settings from file!");
                MessageBox.Show(output, "Warning...", MessageBoxButton.OK, MessageBoxImage.Warning);

            }
        }

        /// <summary>
        /// Writes one 'display text: value' line per visible settings field, in settingsFields
        /// order; ProcessConfigLine reads the same format back. The suggested file name appends the
        /// hardware version with dots turned to underscores, so '1.2' gives
        /// 'TinyAFE_Configuration_1_2'. A textbox showing '-' stops the save with a message, while
        /// combobox entries showing '-' are skipped.
        /// </summary>
        private void BtnSaveSettingsClick(object sender, RoutedEventArgs e)
        {
            if (bmsInterface.IsOpen && firstSettingsRead == true)
            {
                String fileName;
                Microsoft.Win32.SaveFileDialog saveConfig = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = "TinyAFE_Configuration_" + lblHardwareVersion.Text.ToString().Replace('.', '_'),
                    DefaultExt = ".ecf",
                    Filter = "Configuration Files|*.ecf"
                };

                if (saveConfig.ShowDialog() == true)
                {
                    fileName = saveConfig.FileName;
                }
                else
                {
                    return;
                }

                try
                {
                    using (TextWriter settingsFile = new StreamWriter(fileName, false))
                    {
                        foreach (var item in settingsFields)
                        {
                            object UIelement = gridLiveData.FindName(item.Key);
                            if (UIelement != null)
                            {
                                if (UIelement is TextBox)
                                {

                                    // Hidden controls are skipped, so a file only holds fields
                                    // that are visible.
                                    if (((TextBox)UIelement).Visibility == Visibility.Hidden)// hidden fields are not saved
                                    {
                                        continue;
                                    }

                                    // '-' means the field was never read or set, so saving stops
                                    // at this field.
                                    if (((TextBox)UIelement).Text.Equals("-"))
                                    {

                                        string output = String.Format("Please set: \"{0}\"!", item.Value.registerText);
                                        MessageBox.Show(output, "Warning...", MessageBoxButton.OK, MessageBoxImage.Warning);
                                        return;
                                    }
                                    else if (item.Value.registerText != "")
                                    {
                                        settingsFile.WriteLine(item.Value.registerText + ": " + ((TextBox)UIelement).Text.Trim(' '));
                                    }


                                }
                                else if (UIelement is ComboBox)
                                {
                                    if (((ComboBox)UIelement).Visibility == Visibility.Hidden)// hidden fields are not saved
                                    {
                                        continue;
                                    }

                                    // Writes the key of the selected item, which ProcessConfigLine
                                    // matches against the item keys.
                                    if (!((KeyValuePair<String, ZalvatiaComboBoxItem>)((ComboBox)UIelement).SelectedItem).Key.Equals("-") && item.Value.registerText != "")
                                    {
                                        settingsFile.WriteLine(item.Value.registerText + ": " + ((KeyValuePair<String, ZalvatiaComboBoxItem>)((ComboBox)UIelement).SelectedItem).Key);
                                    }

                                }
                            }
                        }
                    }
                    lblConfigurationStatus.Content = "Status: Configuration saved to file";
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Warning...", MessageBoxButton.OK);
                }
            }
            else
            {
                string output = String.Format("Communication must be valid for saving settings to file!");
                MessageBox.Show(output, "Warning...", MessageBoxButton.OK, MessageBoxImage.Warning);

            }

        }

        /// <summary>
        /// Enters ID configuration mode. It stops the polling loop and waits for it, closes the
        /// port, clears device data and locks the settings, so the ID buttons can open the port
        /// themselves.
        /// </summary>
        private void CBoxEnableIdConfigChecked(object sender, RoutedEventArgs e)
        {
            
            (sender as System.Windows.Controls.CheckBox).Background = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#184180");
            isTaskRunning = false;
            modbusTask.Wait();
            bmsInterface.Close(false);
            InitAfterBmsConnected();
            ControlSettingsOnCommunicationChanges(false);

            // The ID tools are enabled only when a real port is chosen.
            if (cbComPort.SelectedIndex != 0)
            {
                btnGetTargetId.IsEnabled = true;
                txtTargetId.IsEnabled = true;
                txtNewId.IsEnabled = true;
                btnSetTargetId.IsEnabled = true;
                txtTargetId.Background = System.Windows.Media.Brushes.White;
                txtTargetId.Foreground = System.Windows.Media.Brushes.Black;
                txtNewId.Background = System.Windows.Media.Brushes.White;
                txtNewId.Foreground = System.Windows.Media.Brushes.Black;
            }

            lblComStatus.Content = "ID Configuration Mode";
        }

        /// <summary>
        /// Leaves ID configuration mode. It locks the ID tools again and restarts the polling loop
        /// if it has exited.
        /// </summary>
        private void CBoxEnableIdConfigUnChecked(object sender, RoutedEventArgs e)
        {

            (sender as System.Windows.Controls.CheckBox).Background = System.Windows.Media.Brushes.White;
            (sender as System.Windows.Controls.CheckBox).Foreground = System.Windows.Media.Brushes.Black;
            btnGetTargetId.IsEnabled = false;
            txtTargetId.IsEnabled = false;
            txtNewId.IsEnabled = false;
            btnSetTargetId.IsEnabled = false;
            txtTargetId.Background = System.Windows.Media.Brushes.White;
            txtTargetId.Foreground = System.Windows.Media.Brushes.Gray;
            txtNewId.Background = System.Windows.Media.Brushes.White;
            txtNewId.Foreground = System.Windows.Media.Brushes.Gray;

            isTaskRunning = true;
            if (modbusTask.IsCompleted)
            {
                modbusTask = Task.Factory.StartNew(() => ModbusCommunication());

            }
        }
        /// <summary>
        /// Enables the node-count box for network upload.
        /// </summary>
        private void RBFwNetworkChecked(object sender, RoutedEventArgs e)
        {
            txtFwNetwork.IsEnabled = true;
            txtFwNetwork.Background = System.Windows.Media.Brushes.White;
            txtFwNetwork.Foreground = System.Windows.Media.Brushes.Black;
        }

        /// <summary>
        /// Disables and grays the node-count box when network upload is deselected.
        /// </summary>
        private void RBFwNetworkUnChecked(object sender, RoutedEventArgs e)
        {
            txtFwNetwork.IsEnabled = false;

            txtFwNetwork.Background = System.Windows.Media.Brushes.White;
            txtFwNetwork.Foreground = System.Windows.Media.Brushes.Gray;
        }


        /// <summary>
        /// Queues a network synchronisation command, which the polling loop sends on its next pass.
        /// </summary>
        private void BtnNetworkSync_Click(object sender, EventArgs e)
        {
            if (bmsInterface.IsOpen && firstSettingsRead == true)
            {
                networkSyncFlag = true;
            }
            else
            {
                MessageBox.Show("Communication must be valid for synchronization!", "Warning...", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Queues a balancing command. The target is the active ID or 0 for the network, and the
        /// type is 1 for the on button and 0 otherwise. The polling loop sends it and clears the
        /// flag.
        /// </summary>
        private void BtnCtrlBal_Click(object sender, EventArgs e)
        {
            Button clickedButton = sender as Button;

            if (bmsInterface.IsOpen && firstSettingsRead == true)
            {
                if (rBCtrlActiveId.IsChecked == true)
                {
                    ctrlId = activeModuleId;
                }
                else
                {
                    ctrlId = 0;
                }

                if (clickedButton.Name == btnBalOn.Name)
                {
                    ctrlBalType = 1;
                }
                else
                {
                    ctrlBalType = 0;
                }

                ctrlBalFlag = true;

            }
            else
            {
                MessageBox.Show("Communication must be valid for controlling!", "Warning...", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Queues a DO1 or DO2 command in the same way, with 1 for the on button and 0 for the off
        /// button. Only the output whose buttons were clicked is flagged.
        /// </summary>
        private void BtnCtrlDO_Click(object sender, EventArgs e)
        {
            Button clickedButton = sender as Button;

            if (bmsInterface.IsOpen && firstSettingsRead == true)
            {
                if (rBCtrlActiveId.IsChecked == true)
                {
                    ctrlId = activeModuleId;
                }
                else
                {
                    ctrlId = 0;
                }

                if (clickedButton.Name == btnDO1On.Name || clickedButton.Name == btnDO1Off.Name)
                {
                    if (clickedButton.Name == btnDO1On.Name)
                    {
                        ctrlDO1Type = 1;
                    }
                    else
                    {
                        ctrlDO1Type = 0;
                    }

                    ctrlDO1Flag = true;
                }
                else if (clickedButton.Name == btnDO2On.Name || clickedButton.Name == btnDO2Off.Name)
                {
                    if (clickedButton.Name == btnDO2On.Name)
                    {
                        ctrlDO2Type = 1;
                    }
                    else
                    {
                        ctrlDO2Type = 0;
                    }

                    ctrlDO2Flag = true;
                }
            }
            else
            {
                MessageBox.Show("Communication must be valid for controlling!", "Warning...", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Paints the decoded live data. Voltages arrive in millivolts and temperatures in tenths
        /// of a degree, status words are shown bit by bit, and the chart gets only the cells in
        /// use. It runs on the UI thread from GUITimer_tick and from the polling loop's refresh,
        /// and it does nothing until LiveDataTab.dataValid is set.
        /// </summary>
        public void FillLiveDataWindow(LiveDataTab liveData, UInt16 minCellNum, UInt16 maxCellNum)
        {
            if (LiveDataTab.dataValid == true)
            {
                UInt16 cellsInSeries = 0;
                float fTemp = 0.0f;
                cellBuffer = new float[MAX_CELL_NUM];
                // The polling loop prepares the version and serial strings.
                lblFirmwareVersion.Text = labelFirmwareVersion;
                lblHardwareVersion.Text = labelHardwareVersion;
                lblProductNumber.Text = labelHardwareSerial;


                // Example: 3651 mV shows as '3.651 V'.
                fTemp = (liveData.minCellVoltage / 1000.0f);
                lblMinVoltage.Content = fTemp.ToString("0.000") + " V";
                fTemp = (liveData.maxCellVoltage / 1000.0f);
                lblMaxVoltage.Content = fTemp.ToString("0.000") + " V";
                fTemp = (liveData.moduleVoltage / 1000.0f);
                lblPackVoltage.Content = fTemp.ToString("0.00") + " V";
                // Eight protection bits, lowest first, so 0x05 shows as '10100000'. The same bits
                // fill the per-flag labels below.
                lblProtectionStatus.Content = "" + ((liveData.exceptionsState & 0x01)       ).ToString("0")
                             + "" + ((liveData.exceptionsState & 0x02)  >> 1).ToString("0")
                             + "" + ((liveData.exceptionsState & 0x04)  >> 2).ToString("0")
                             + "" + ((liveData.exceptionsState & 0x08)  >> 3).ToString("0")
                             + "" + ((liveData.exceptionsState & 0x10)  >> 4).ToString("0")
                             + "" + ((liveData.exceptionsState & 0x20) >> 5).ToString("0")
                             + "" + ((liveData.exceptionsState & 0x40) >> 6).ToString("0")
                             + "" +  ((liveData.exceptionsState & 0x80) >> 7).ToString("0");
                // I/O bits as two pairs, lowest first, so 0x06 shows as '01/10'.
                lblInOutStatus.Content = "" + ((liveData.ioState & 0x01)) .ToString("0")
                             + "" + ((liveData.ioState & 0x02) >> 1).ToString("0")
                             + "/"
                             + "" + ((liveData.ioState & 0x04) >> 2).ToString("0")
                             + "" + ((liveData.ioState & 0x08) >> 3).ToString("0");
                lblBalancingDuration.Content = liveData.balancingDuration.ToString("0") + " %";

                fTemp = (liveData.cellTemp[0] / 10.0f);
                // Readings below -32700 (in tenths of a degree) are shown as '-'.
                if (liveData.cellTemp[0] < -32700)
                {
                    lblExtTemp0.Content = "-";
                }
                else
                {
                    lblExtTemp0.Content = fTemp.ToString("0.0") + " °C";
                }
                fTemp = (liveData.cellTemp[1] / 10.0f);
                if (liveData.cellTemp[1] < -32700)
                {
                    lblExtTemp1.Content = "-";
                }
                else
                {
                    lblExtTemp1.Content = fTemp.ToString("0.0") + " °C";
                }
                
                fTemp = (liveData.bmsTemp / 10.0f);
                lblMinTempV.Content = fTemp.ToString("0.0") + " °C";

                // Module state and chart range are shown only after settings have been read.
                if (firstSettingsRead == true)
                {
                    // The low seven bits hold the state; bit 7 is shown separately as module sync
                    // status.
                    switch (liveData.moduleState & 0x7F)
                    {
                        case 0: lblOnlineStatus.Content = " Initialization"; lblOnlineStatus2.Content = " Initialization"; break;
                        case 1: lblOnlineStatus.Content = " Active [Normal]"; lblOnlineStatus2.Content = " Active [Normal]"; break;
                        case 2: lblOnlineStatus.Content = " Active [Protection]"; lblOnlineStatus2.Content = " Active [Protection]"; break;
                        case 3: lblOnlineStatus.Content = " Inactive"; lblOnlineStatus2.Content = " Inactive"; break;
                        default: lblOnlineStatus.Content = " -"; lblOnlineStatus2.Content = " -"; break;
                    }


                    // overVoltageDetThreshold is in hundredths of a volt, so ×10 gives millivolts.
                    // Example with threshold 365 (3.65 V): a highest cell of 3700 mV gives a top
                    // of 3.9 V, while with every cell at or below 3650 mV the top is 3.75 V.
                    if (liveDataWindow.maxCellVoltage > (settingsWindow.overVoltageDetThreshold * 10))
                    {
                        chartMaxRange = liveDataWindow.maxCellVoltage / 1000.0 + 0.2;
                    }
                    else
                    {
                        chartMaxRange = settingsWindow.overVoltageDetThreshold / 100.0 + 0.1;
                    }


                    SetCellChartRanges(chartMinRange, chartMaxRange);
                }
                else
                {
                    lblOnlineStatus.Content = " -";
                    lblOnlineStatus2.Content = " -";
                }


                // A series count outside 4..16 is treated as 16 cells.
                if (settingsWindow.cellsInSeries > MAX_CELL_NUM || settingsWindow.cellsInSeries < MIN_CELL_NUM)
                {
                    cellsInSeries = MAX_CELL_NUM;
                }
                else
                {
                    cellsInSeries = settingsWindow.cellsInSeries;
                }


                // The offset is recomputed only when the count changes. For example, 12 cells give
                // offset 4, so the chart shows cellVoltages[4..15].
                if (cellsInSeries != oldCellCount)
                {
                    if (cellsInSeries >= MIN_CELL_NUM)
                    {
                        Thread.Sleep(20);
                    }

                    firstCellOffset = (UInt16)(maxCellNum - cellsInSeries);
                    oldCellCount = cellsInSeries;
                }

                float minVoltage = (liveData.minCellVoltage / 1000.0f);

                // Copies cells offset..15 to the start of cellBuffer, rounded to 1 mV.
                for (UInt16 i = 0; ((firstCellOffset + i) < maxCellNum); i++)
                {
                    fTemp = (liveData.cellVoltages[i + firstCellOffset] / 1000.0f);
                    fTemp = (float)(RoundToThousadth(fTemp));
                    cellBuffer[i] = fTemp;
                }


                // Shifting balancingBits by the offset lines bit 0 up with the first cell shown.
                chartVoltages.UpdateCellView(ref cellBuffer, cellsInSeries, (UInt16)(liveDataWindow.balancingBits >> firstCellOffset), minVoltage);


                lblCellOvStatus.Content = "" + (liveData.exceptionsState & 0x01).ToString("0");
                lblCellUvStatus.Content = "" + ((liveData.exceptionsState & 0x02) >> 1).ToString("0");
                lblCellOtStatus.Content = "" + ((liveData.exceptionsState & 0x04) >> 2).ToString("0");
                lblCellChgUtStatus.Content = "" + ((liveData.exceptionsState & 0x08) >> 3).ToString("0");
                lblCellDsgUtStatus.Content = "" + ((liveData.exceptionsState & 0x10) >> 4).ToString("0");
                lblPcbOtStatus.Content = "" + ((liveData.exceptionsState & 0x20) >> 5).ToString("0");
                lblPcbUtStatus.Content = "" + ((liveData.exceptionsState & 0x40) >> 6).ToString("0");
                lblCellMismatchStatus.Content = "" + ((liveData.exceptionsState & 0x80) >> 7).ToString("0");

                lblAi1Status.Content = "" + (liveData.ioState & 0x01).ToString("0");
                lblAi2Status.Content = "" + ((liveData.ioState & 0x02) >> 1).ToString("0");
                lblDo1Status.Content = "" + ((liveData.ioState & 0x04) >> 2).ToString("0");
                lblDo2Status.Content = "" + ((liveData.ioState & 0x08) >> 3).ToString("0");
                lblModuleSyncStatus.Content = "" + ((liveData.moduleState & 0x80) >> 7).ToString("0");
            }

        }

        /// <summary>
        /// Snaps the range to even tenths (minimum down, maximum up) and clamps it to 1.0–4.8 V
        /// before applying it. Example: 2.7 and 3.75 become 2.6 and 3.8. Always returns true.
        /// </summary>
        public bool SetCellChartRanges(double minChartValue, double maxChartValue)
        {
            minChartValue = RoundToTwoTenths(minChartValue, "MIN");
            maxChartValue = RoundToTwoTenths(maxChartValue, "MAX");
            if (minChartValue < 1)
            {
                minChartValue = 1.0;
            }

            if (maxChartValue > 4.8)
            {
                maxChartValue = 4.8;
            }
            chartVoltages.SetMinMax(minChartValue, maxChartValue);

            return true;
        }

        /// <summary>
        /// Blanks every live-data label and draws 16 empty cells on a 1–4.8 V chart.
        /// </summary>
        public void FillEmptyLiveDataWindow()
        {
            cellBuffer = new float[MAX_CELL_NUM];
            lblPackVoltage.Content = "-";
            lblBalancingDuration.Content = "-";
            lblMinTempV.Content = "-";
            lblMaxVoltage.Content = "-";
            lblMinVoltage.Content = "-";
            lblExtTemp0.Content = "-";
            lblExtTemp1.Content = "-";

            lblProtectionStatus.Content = "-";
            lblInOutStatus.Content = "-";

            lblCellOvStatus.Content = "-";
            lblCellUvStatus.Content = "-";
            lblCellOtStatus.Content = "-";
            lblCellChgUtStatus.Content = "-";
            lblCellDsgUtStatus.Content = "-";
            lblPcbOtStatus.Content = "-";
            lblPcbUtStatus.Content = "-";
            lblCellMismatchStatus.Content = "-";

            lblAi1Status.Content = "-";
            lblAi2Status.Content = "-";
            lblDo1Status.Content = "-";
            lblDo2Status.Content = "-";
            lblModuleSyncStatus.Content = "-";

            lblFirmwareVersion.Text = "-- --";
            lblHardwareVersion.Text = "-- --";
            lblProductNumber.Text = "-- -- -- --";

            // ' In Bootloader' is kept when an update is running or the label already shows it;
            // any other state text becomes ' -'.
            if (updateInProgress == true)
            {
                lblOnlineStatus.Content = " In Bootloader";
                lblOnlineStatus2.Content = " In Bootloader";
            }

            if (!lblOnlineStatus.Content.ToString().Equals(" In Bootloader"))
            {
                lblOnlineStatus.Content = " -";
                lblOnlineStatus2.Content = " -";
            }

            chartVoltages.Clear();
            for (int i = 0; i < MAX_CELL_NUM; i++)
            {
                cellBuffer[i] = 0;
            }

            chartVoltages.SetMinMax(1, 4.8F);
            chartVoltages.UpdateCellView(ref cellBuffer, MAX_CELL_NUM, 0, 0);
        }

        /// <summary>
        /// Shows a combobox value read from the device when one of the box's items carries that
        /// value. Otherwise it only sets the warned flag and does not colour the box. Returns
        /// whether the value was known.
        /// </summary>
        public bool BMS_UpdateCombobox(ref ComboBox box, UInt16 value, ref bool warnedFlag)
        {
            if (settingsFields[box.Name].comboBoxItems.ContainsValue(value))
            {
                    TestAndUpdateSettingsComboBox(value, ref box, ref warnedFlag);
                    return true;

            }
            else
            {
                ShowBadComboBoxValueMessage(false, box, ref warnedFlag);
                return false;
            }
        }


        /// <summary>
        /// Copies the decoded settings into the view on the UI thread. Voltage thresholds are
        /// stored in hundredths of a volt (365 shows as '3.65'); the other fields are shown as
        /// whole numbers. Textboxes are range-checked before the comboboxes are set. On the first
        /// read after a connect it also enables the settings controls, sets firstSettingsRead and
        /// ends the update and restart phases.
        /// </summary>
        public void FillSettingsWindow(SettingsTab settings)
        {
            float fValue = 0.0f;

            txtNumSeriesCells.Text = settings.cellsInSeries.ToString("0");


            fValue = settings.overVoltageDetThreshold / 100.0f;
            txtOverVoltDetThld.Text = fValue.ToString("0.00");
            fValue = settings.overVoltageRecThreshold / 100.0f;
            txtOverVoltRecThld.Text = fValue.ToString("0.00");
            fValue = settings.underVoltageDetThreshold / 100.0f;
            txtUnderVoltDetThld.Text = fValue.ToString("0.00");
            fValue = settings.underVoltageRecThreshold / 100.0f;
            txtUnderVoltRecThld.Text = fValue.ToString("0.00");



            txtOverTempDetThld.Text = settings.cellOverTempDetThreshold.ToString("0");
            txtOverTempRecThld.Text = settings.cellOverTempRecThreshold.ToString("0");


            txtChgUnderTempDetThld.Text = settings.cellChgUnderTempDetThreshold.ToString("0");
            txtChgUnderTempRecThld.Text = settings.cellChgUnderTempRecThreshold.ToString("0");
            txtDsgUnderTempDetThld.Text = settings.cellDsgUnderTempDetThreshold.ToString("0");
            txtDsgUnderTempRecThld.Text = settings.cellDsgUnderTempRecThreshold.ToString("0");


            txtProtectionsRecoveryTmo.Text = settings.exceptionsRecoveryTmo.ToString("0");
            fValue = settings.earlyBalancingThreshold / 100.0f;
            txtEarlyBalancingThld.Text = fValue.ToString("0.00");
            txtAllowedDisbalance.Text = settings.allowedCellDisbalance.ToString("0");
            txtAiLogicHighThld.Text = settings.aInHighThreshold.ToString("0");
            txtAiLogicLowThld.Text = settings.aInLowThreshold.ToString("0");
            txtSleepModeEntryTmo.Text = settings.sleepActivateTmo.ToString("0");

            
            // Checks limits and rebuilds tooltips right after the boxes are filled, so device
            // values outside the limits are flagged at once.
            ReportWrongSelectedTxBoxSettings();
            SetSettingsToolTips();



            BMS_UpdateCombobox(ref cbTemperatureSensorType, settings.extNtcSensorType, ref temperatureSensorTypeWarned);
            BMS_UpdateCombobox(ref cbTemperatureSensorMode, settings.extNtcSensorEnStatus, ref temperatureSensorModeWarned);



            BMS_UpdateCombobox(ref cbContinuousBalancing, settings.continuousBalancingMode, ref continuousBalancingModeWarned);


            // Runs only once per connection, because ControlSettingsOnCommunicationChanges(false)
            // and the reset methods clear firstSettingsRead.
            if (firstSettingsRead == false)//when a new device is connected only
            {
                ControlSettingsOnCommunicationChanges(true);
                firstSettingsRead = true;
                if (updateInProgress == true)
                {
                    updateInProgress = false;
                }

                if (restartInProgress == true)
                {
                    restartInProgress = false;
                }
            }
        }

        /// <summary>
        /// Shows '-' in every settings textbox and selects the '-' entry at index 0 of each
        /// combobox, marking all values as unknown.
        /// </summary>
        public void FillEmptySettingsWindow()
        {
            foreach (KeyValuePair<string, RegisterQuattro> item in settingsFields)
            {
                string fieldName = item.Key;
                // Searches the visual tree of the application's main window for a textbox with
                // this name.
                TextBox txBox = FindChild<TextBox>(Application.Current.MainWindow, fieldName);
                if (txBox != null)
                {
                    txBox.Text = "-";
                }
            }

            cbTemperatureSensorType.SelectedIndex = 0;
            cbTemperatureSensorMode.SelectedIndex = 0;
            cbContinuousBalancing.SelectedIndex = 0;
        }


        /// <summary>
        /// Selects the item carrying the device value, unless the user or a file has set this box
        /// since the last read; only the states ValueNotSet and ValueSetByBMS allow the update.
        /// After the first read it changes the selection only when the key differs. A lookup
        /// failure shows the bad-value warning with colouring.
        /// </summary>
        private void TestAndUpdateSettingsComboBox(UInt16 value, ref ComboBox box, ref bool noticedFlag)
        {
            String oldComboBoxValue = "";
            try
            {
                oldComboBoxValue = GetComboBoxSelectedItemName(ref box);

                if (settingsFields[box.Name].registerComboBoxState == ComboBoxState_e.ValueNotSet ||
                settingsFields[box.Name].registerComboBoxState == ComboBoxState_e.ValueSetByBMS)
                {
                    KeyValuePair<String, ZalvatiaComboBoxItem> newItem = settingsFields[box.Name].comboBoxItems.GetItem(value);

                    if (!this.firstSettingsRead || (!newItem.Key.Equals(oldComboBoxValue)))
                    {
                        box.SelectedItem = newItem;
                        // Adds the box name to comboboxesToCheck each time a device value is
                        // selected.
                        comboboxesToCheck.Add(box.Name);
                        lblConfigurationStatus.Content = "Status: Configuration has been read from device";
                    }


                }

            }
            catch
            {
                ShowBadComboBoxValueMessage(true, box, ref noticedFlag);
            }
        }

        /// <summary>
        /// Reports a bad device value once per flag. With colorComboBox it switches to the fourth
        /// tab, shows '--' in the warning colours and opens the drop-down to prompt a choice.
        /// </summary>
        private void ShowBadComboBoxValueMessage(bool colorComboBox, ComboBox box, ref bool noticedFlag)
        {
            if (!noticedFlag)
            {
                if (colorComboBox)
                {
                    Dispatcher.BeginInvoke((Action)(() =>
                    {

                        tConMainNew.SelectedIndex = 3;
                    }));
                    box.Background = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#D06709");
                    box.Foreground = System.Windows.Media.Brushes.White;
                    box.Text = "--";
                    box.IsDropDownOpen = true;
                }

                noticedFlag = true;
            }
        }

        /// <summary>
        /// Range-checks one settings box. '-' is skipped, and an out-of-range value sets the flag
        /// and the warning colours. A box that still shows the warning colour but is now in range
        /// is marked user-set and given the edited colours.
        /// </summary>
        public void CheckTxBoxOnConfigLoaded(ref TextBox txBox, ref bool wrongSettingsFlg)
        {
            double min = 0;
            double max = 0;

            if (txBox.Text.Equals("-"))
            {
                return;
            }
            double bufText = Double.Parse(txBox.Text.Replace(",", "."), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                           NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo);



            GetAlowedMinMax(txBox.Name.ToString(), ref min, ref max);
            if (bufText < min || bufText > max)
            {
                wrongSettingsFlg = true;
                txBox.Background = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#D06709");
                txBox.Foreground = System.Windows.Media.Brushes.White;

            }
            else
            {
                // Colours are compared by Color value, because each conversion creates a new brush
                // object.
                if ((txBox.Background as SolidColorBrush)?.Color == ((SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#D06709")).Color)
                {
                    RegisterQuattro item = settingsFields[txBox.Name];
                    item.registerComboBoxState = ComboBoxState_e.ValueSetByUser;
                    settingsFields[txBox.Name] = item;
                    txBox.Background = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#184180");
                    txBox.Foreground = System.Windows.Media.Brushes.White;
                }
            }
        }

        /// <summary>
        /// Recomputes wrongSettingsTxBoxSelected from scratch over every settings textbox; any
        /// single failing box leaves it true.
        /// </summary>
        public void ReportWrongSelectedTxBoxSettings()
        {
            wrongSettingsTxBoxSelected = false;

            CheckTxBoxOnConfigLoaded(ref txtNumSeriesCells, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtOverVoltDetThld, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtOverVoltRecThld, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtUnderVoltDetThld, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtUnderVoltRecThld, ref wrongSettingsTxBoxSelected);

            CheckTxBoxOnConfigLoaded(ref txtOverTempDetThld, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtOverTempRecThld, ref wrongSettingsTxBoxSelected); CheckTxBoxOnConfigLoaded(ref txtChgUnderTempDetThld, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtChgUnderTempRecThld, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtDsgUnderTempDetThld, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtDsgUnderTempRecThld, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtProtectionsRecoveryTmo, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtAllowedDisbalance, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtEarlyBalancingThld, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtAiLogicHighThld, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtAiLogicLowThld, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtSleepModeEntryTmo, ref wrongSettingsTxBoxSelected);
        }

        /// <summary>
        /// Looks up a field's device limits and scales them to display units; returns false for
        /// names not in settingsFields. Example: slot 1 with factor 100 and raw limits 300 and 420
        /// gives 3.00..4.20. In the one-register case the minimum keeps its sign and the maximum is
        /// read as unsigned, so a raw maximum of -1 becomes 65535.
        /// </summary>
        private bool GetAlowedMinMax(string controlElementName, ref double min, ref double max)
        {
            int startAddr = 0;
            int regQ = 0;
            int factor = 0;
            int minTemp = 0;
            int maxTemp = 0;

            if (settingsFields.ContainsKey(controlElementName))
            {
                startAddr = settingsFields[controlElementName].startRegister;
                regQ = settingsFields[controlElementName].registerQuantity;
                factor = settingsFields[controlElementName].registerFactor;

                switch (regQ)
                {
                    case 1:
                        if (regQ == 6 || regQ == 28)
                        {
                            minTemp = (UInt16)minSettingsValues[startAddr];
                            maxTemp = (UInt16)(maxSettingsValues[startAddr] & 0xFFFF);
                        }
                        else
                        {
                            minTemp = minSettingsValues[startAddr];
                            maxTemp = maxSettingsValues[startAddr] & 0xFFFF;
                        }


                        break;

                    // A two-register value takes its low word from the field's slot and its high
                    // word from the next slot.
                    case 2:
                        minTemp = minSettingsValues[startAddr] | (minSettingsValues[startAddr + 1] << 16);
                        maxTemp = (maxSettingsValues[startAddr] & 0xFFFF) | (maxSettingsValues[startAddr + 1] << 16);
                        break;
                }

                // Dividing by the field's factor turns register units into display units.
                min = (double)minTemp / factor;
                max = (double)maxTemp / factor;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Collects textboxes that are direct children of the grid, children of a nested grid, or
        /// children of a grid inside a GroupBox. Deeper nesting is not searched.
        /// </summary>
        private List<TextBox> GetTabTextBoxes(Grid grid)
        {
            List<TextBox> textboxes = new List<TextBox>();
            UIElementCollection gridElements = grid.Children;
            for (UInt16 i = 0; i < gridElements.Count; i++)
            {
                if (gridElements[i] is TextBox)
                {
                    textboxes.Add(gridElements[i] as TextBox);
                    continue;
                }
                else if (gridElements[i] is Grid)
                {

                    int childCount = VisualTreeHelper.GetChildrenCount(gridElements[i] as Grid);

                    for (int j = 0; j < childCount; j++)
                    {
                        Visual v = (Visual)VisualTreeHelper.GetChild(gridElements[i] as Grid, j);

                        if (v is TextBox)
                        {
                            textboxes.Add(v as TextBox);
                            continue;
                        }
                    }
                }
                else if (gridElements[i] is GroupBox)
                {
                    Grid g = ((GroupBox)gridElements[i]).Content as Grid; 
                    if (g != null)
                    {
                        int childCount = VisualTreeHelper.GetChildrenCount(g);

                        for (int j = 0; j < childCount; j++)
                        {
                            Visual v = (Visual)VisualTreeHelper.GetChild(g, j);

                            if (v is TextBox)
                            {
                                textboxes.Add(v as TextBox);
                                continue;
                            }
                        }
                    }
                }

            }

            return textboxes;
        }

        /// <summary>
        /// Collects comboboxes with the same one-level search as GetTabTextBoxes.
        /// </summary>
        private List<ComboBox> GetTabComboBoxes(Grid grid)
        {
            List<ComboBox> comboboxes = new List<ComboBox>();
            UIElementCollection gridElements = grid.Children;
            for (UInt16 i = 0; i < gridElements.Count; i++)
            {
                if (gridElements[i] is ComboBox)
                {
                    comboboxes.Add(gridElements[i] as ComboBox);
                    continue;
                }
                else if (gridElements[i] is Grid)
                {

                    int childCount = VisualTreeHelper.GetChildrenCount(gridElements[i] as Grid);

                    for (int j = 0; j < childCount; j++)
                    {
                        Visual v = (Visual)VisualTreeHelper.GetChild(gridElements[i] as Grid, j);

                        if (v is ComboBox)
                        {
                            comboboxes.Add(v as ComboBox);
                            continue;
                        }
                    }
                }
                else if (gridElements[i] is GroupBox)
                {
                    Grid g = ((GroupBox)gridElements[i]).Content as Grid;
                    if (g != null)
                    {
                        int childCount = VisualTreeHelper.GetChildrenCount(g);

                        for (int j = 0; j < childCount; j++)
                        {
                            Visual v = (Visual)VisualTreeHelper.GetChild(g, j);

                            if (v is ComboBox)
                            {
                                comboboxes.Add(v as ComboBox);
                                continue;
                            }
                        }
                    }
                }

            }

            return comboboxes;
        }

        /// <summary>
        /// Rebuilds the 'Min. Value | Max. Value' tooltip of every settings textbox from the device
        /// limits. It uses integers for fields without decimals, two decimals otherwise, and adds a
        /// note for the sleep timeout when its minimum is 0.
        /// </summary>
        private void SetSettingsToolTips()
        {
            double min = 0;
            double max = 0;

            textBoxList.Clear();
            textBoxList.AddRange(GetTabTextBoxes(grdSettings));
            //Conversion to list
            foreach (TextBox txt in grdProtections.Children.OfType<TextBox>())
            {
                textBoxList.Add(txt);
            }
            foreach (TextBox txt in GrdCells.Children.OfType<TextBox>())
            {
                textBoxList.Add(txt);
            }
            foreach (TextBox txt in GrdPeripherals.Children.OfType<TextBox>())
            {
                textBoxList.Add(txt);
            }



            foreach (Control item in textBoxList)
            {
                if (GetAlowedMinMax(item.Name.ToString(), ref min, ref max))
                {
                    string tooltips;
                    // A minimum of 0 for the sleep timeout is explained in the tooltip as turning
                    // sleep mode off.
                    if (item.Name == txtSleepModeEntryTmo.Name && min == 0)
                    {
                        tooltips = "Min. Value: " + min.ToString("0", this.toolTipCulture) + " | Max. Value: " + max.ToString("0", this.toolTipCulture) + System.Environment.NewLine + "Value [0] - Sleep mode disabled!";
                    }
                    else if (settingsFields[item.Name].registerTBTnumberPrecision == 0)
                    {
                        tooltips = "Min. Value: " + min.ToString("0", this.toolTipCulture) + " | Max. Value: " + max.ToString("0", this.toolTipCulture);
                    }
                    else
                    {
                        tooltips = "Min. Value: " + min.ToString("0.00", this.toolTipCulture) + " | Max. Value: " + max.ToString("0.00", this.toolTipCulture);
                    }

                    item.ToolTip = tooltips;
                }
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree for a T with the given name, or for the first T at
        /// all when childName is empty. A child that is a T but has another name is not searched
        /// further. A null parent returns null.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            if (parent == null) return null;

            T foundChild = null;

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // If the child is not of the request child type child
                T childType = child as T;
                if (childType == null)
                {
                    // recursively drill down the tree
                    foundChild = FindChild<T>(child, childName);

                    // If the child is found, break so we do not overwrite the found child.
                    if (foundChild != null) break;
                }
                else if (!string.IsNullOrEmpty(childName))
                {
                    var frameworkElement = child as FrameworkElement;
                    // If the child's name is set for search
                    if (frameworkElement != null && frameworkElement.Name == childName)
                    {
                        // if the child's name is of the request name
                        foundChild = (T)child;
                        break;
                    }
                }
                else
                {
                    // child element found.
                    foundChild = (T)child;
                    break;
                }
            }

            return foundChild;
        }

        /// <summary>
        /// Builds an upload as address/value word pairs in txBuffer. Each address is 100 (the
        /// settings base) plus the field's slot, and each value is the display value times the
        /// field's factor, rounded and truncated to 16 bits. Example: txtOverVoltDetThld at slot 1
        /// holding '3.65' with factor 100 gives the pair 101, 365. Only usedTab 1 builds anything.
        /// regsToBeSent returns the word count and activeFields is emptied.
        /// </summary>
        private void FillSmartModbusTransmitBuf13(int usedTab, ref ushort[] txBuffer, List<string> activeFields,  ref int regsToBeSent)
        {
            int firstSettingsRegister = REGS_TO_READ;
            int regAddr = 0;
            int regQ = 0;
            int i = 0;
            

            switch (usedTab)
            {
                case 0: break;
                case 1:
                    foreach (String key in activeFields)
                    {
                        object UIelement = gridLiveData.FindName(key);
                        // Names that are not controls in the window or not in settingsFields are
                        // skipped.
                        if (UIelement == null || !settingsFields.ContainsKey(key))
                        {
                            continue;
                        }

                        if (UIelement is TextBox)
                        {
                            regAddr = firstSettingsRegister + settingsFields[key].startRegister;
                            regQ = settingsFields[key].registerQuantity;
                            if (regQ == 1)
                            {
                                double settingValueNew = Double.Parse(((TextBox)UIelement).Text.Replace(",", "."), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo);
                                // Convert.ToInt32 rounds to the nearest integer, with ties going
                                // to even, which absorbs floating-point error such as a product
                                // just below 365.
                                settingValueNew = settingValueNew * settingsFields[key].registerFactor;
                                txBuffer[i++] = (UInt16)regAddr;
                                txBuffer[i++] = (UInt16)Convert.ToInt32(settingValueNew);
                            }
                            else if (regQ == 2)
                            {
                                int settingValueNew = Convert.ToInt32(Double.Parse(((TextBox)UIelement).Text.Replace(",", "."), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                                              NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo));

                                // A two-register field scales the rounded integer and splits it
                                // into a low word at regAddr and a high word at regAddr + 1.
                                settingValueNew = settingValueNew * Convert.ToInt32(settingsFields[key].registerFactor);
                                txBuffer[i++] = (UInt16)regAddr;
                                txBuffer[i++] = (UInt16)(settingValueNew & 0xffff);
                                txBuffer[i++] = (UInt16)(regAddr + 1);
                                txBuffer[i++] = (UInt16)((settingValueNew & 0xffff0000) >> 16);
                            }
                        }
                        else if (UIelement is ComboBox)
                        {
                            regAddr = firstSettingsRegister + settingsFields[key].startRegister;
                            regQ = settingsFields[key].registerQuantity;
                            if (regQ == 0)
                            {
                                int index = zeroSettingsFields[((ComboBox)UIelement).Name.ToString()].bitStartPosition;
                                int numOfBits = zeroSettingsFields[((ComboBox)UIelement).Name.ToString()].numberOfBits;
                                int value = ((ComboBox)UIelement).SelectedIndex;
                                int valMask = (2 << (numOfBits - 1)) - 1;
                                txBuffer[i++] = (UInt16)regAddr;
                                txBuffer[i++] = (UInt16)((value & valMask)  << index);
                            }
                            else if (regQ == 1)
                            {
                                // A combobox field sends the ItemCode of the selected item.
                                txBuffer[i++] = (UInt16)regAddr;
                                KeyValuePair<String, CommonZALVATIAStuff.ZalvatiaComboBoxItem> boxContent = (KeyValuePair<String, CommonZALVATIAStuff.ZalvatiaComboBoxItem>)((ComboBox)UIelement).SelectedItem;
                                txBuffer[i++] = (UInt16)boxContent.Value.ItemCode;
                            }

                            // Clears the edit state, so the next device read may update this box
                            // again.
                            RegisterQuattro item;
                            item = settingsFields[((ComboBox)UIelement).Name];
                            item.registerComboBoxState = ComboBoxState_e.ValueNotSet;
                            settingsFields[((ComboBox)UIelement).Name] = item;
                        }

                    }

                    // i is the number of words written, which the caller passes on as the register
                    // count.
                    regsToBeSent = i;
                    activeFields.Clear();
                    break;

                default:
                    break;
            }
        }


        /// <summary>
        /// Resets everything derived from the device, so the next polling passes read it from
        /// scratch. This covers buffers, decoded blocks, settings limits, per-field edit states,
        /// version tracking, serial and identity flags, and validation flags. Colour resets are
        /// dispatched to the UI thread because the polling loop calls this method too.
        /// </summary>
        public void InitAfterBmsConnected()
        {
            Array.Clear(rxBuffer, 0, rxBuffer.Length);
            Array.Clear(rxBuffer_local, 0, rxBuffer_local.Length);
            Array.Clear(txBuffer, 0, txBuffer.Length);

            liveDataWindow.FillData(rxBuffer, false);
            ControlSettingsOnCommunicationChanges(false);
            settingsWindow.SetMinMaxInvalid();
            // Iterates a copy of the entries, because each entry is written back to the dictionary
            // inside the loop.
            foreach (KeyValuePair<string, RegisterQuattro> key in settingsFields.ToList())
            {
                RegisterQuattro item;
                item = settingsFields[key.Key];
                item.registerComboBoxState = ComboBoxState_e.ValueNotSet;
                settingsFields[key.Key] = item;

            }

            oldPeripheralsComboBoxValue = "";
            settingsFetchFromBmsStoped = false;


            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                DehighlightFields();

            }));
            firstSettingsRead = false;
            settingsState = SettingsState_e.SettingsBufferEmpty;
            LiveDataTab.cellViewMinMaxKnown = false;
            lastKnownFwVer = 0;
            lastKnownHwVer = 0;

            IDTab.serialKnown = false;
            // Starting at 5 makes the first version read reset the counter to 0 when the versions
            // are non-zero. Four matching reads are therefore needed before the device counts as
            // known.
            bmsTypeCnt = 5;
            IDTab.deviceKnown = false;
            // Setting the state to Opened ends the polling loop's operating phase, after which the
            // loop probes the device type again.
            bmsInterface.interfaceState = CommunicationInterface.E_intefaceStates.Opened;

            wrongSettingsComboSelected = false;
            configLoadFromFile = false;
            wrongSettingsTxBoxSelected = false;
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                ComboBox cmbBox;

                cmbBox = gridLiveData.FindName(cbTemperatureSensorType.Name) as ComboBox;
                cmbBox.ClearValue(BackgroundProperty);

                cmbBox = gridLiveData.FindName(cbTemperatureSensorMode.Name) as ComboBox;
                cmbBox.ClearValue(BackgroundProperty);


                cmbBox = gridLiveData.FindName(cbContinuousBalancing.Name) as ComboBox;
                cmbBox.ClearValue(BackgroundProperty);

            }));
        }

        /// <summary>
        /// Enables (true) or disables (false) every settings field, upload, load and save button,
        /// command button and firmware control, each through its dispatcher. Enabling also sets
        /// field text to black. Buttons that have focus keep their current state.
        /// </summary>
        public void ControlSettingsOnCommunicationChanges(bool status)
        {
            txtOverVoltDetThld.Dispatcher.BeginInvoke((Action)(() =>
            {
                txtOverVoltDetThld.IsEnabled = status;
                if (status == true)
                {
                    txtOverVoltDetThld.Foreground = System.Windows.Media.Brushes.Black;
                }
            }));

            txtOverVoltRecThld.Dispatcher.BeginInvoke((Action)(() =>
            {
                txtOverVoltRecThld.IsEnabled = status;
                if (status == true)
                {
                    txtOverVoltRecThld.Foreground = System.Windows.Media.Brushes.Black;
                }
            }));

            txtUnderVoltDetThld.Dispatcher.BeginInvoke((Action)(() =>
            {
                txtUnderVoltDetThld.IsEnabled = status;
                if (status == true)
                {
                    txtUnderVoltDetThld.Foreground = System.Windows.Media.Brushes.Black;
                }
            }));

            txtUnderVoltRecThld.Dispatcher.BeginInvoke((Action)(() =>
            {
                txtUnderVoltRecThld.IsEnabled = status;
                if (status == true)
                {
                    txtUnderVoltRecThld.Foreground = System.Windows.Media.Brushes.Black;
                }
 
            }));

            txtOverTempDetThld.Dispatcher.BeginInvoke((Action)(() =>
            {
                txtOverTempDetThld.IsEnabled = status;
                if (status == true)
                {
                    txtOverTempDetThld.Foreground = System.Windows.Media.Brushes.Black;
                }
 
            }));

            txtOverTempRecThld.Dispatcher.BeginInvoke((Action)(() =>
            {
                txtOverTempRecThld.IsEnabled = status;
                if (status == true)
                {
                    txtOverTempRecThld.Foreground = System.Windows.Media.Brushes.Black;
                }
                 
            }));

            txtChgUnderTempDetThld.Dispatcher.BeginInvoke((Action)(() =>
            {
                txtChgUnderTempDetThld.IsEnabled = status;
                if (status == true)
                {
                    txtChgUnderTempDetThld.Foreground = System.Windows.Media.Brushes.Black;
                }

            }));

            txtChgUnderTempRecThld.Dispatcher.BeginInvoke((Action)(() =>
            {
                txtChgUnderTempRecThld.IsEnabled = status;
                if (status == true)
                {
                    txtChgUnderTempRecThld.Foreground = System.Windows.Media.Brushes.Black;
                }

            }));

            txtDsgUnderTempDetThld.Dispatcher.BeginInvoke((Action)(() =>
            {
                txtDsgUnderTempDetThld.IsEnabled = status;
                if (status == true)
                {
                    txtDsgUnderTempDetThld.Foreground = System.Windows.Media.Brushes.Black;
                }

            }));

            txtDsgUnderTempRecThld.Dispatcher.BeginInvoke((Action)(() =>
            {
                txtDsgUnderTempRecThld.IsEnabled = status;
                if (status == true)
                {
                    txtDsgUnderTempRecThld.Foreground = System.Windows.Media.Brushes.Black;
                }
            }));

            txtProtectionsRecoveryTmo.Dispatcher.BeginInvoke((Action)(() =>
            {
                txtProtectionsRecoveryTmo.IsEnabled = status;
                if (status == true)
                {
                    txtProtectionsRecoveryTmo.Foreground = System.Windows.Media.Brushes.Black;
                }

            }));

            txtNumSeriesCells.Dispatcher.BeginInvoke((Action)(() =>
            {
                txtNumSeriesCells.IsEnabled = status;
                if (status == true)
                {
                    txtNumSeriesCells.Foreground = System.Windows.Media.Brushes.Black;
                }
 
            }));

            txtAllowedDisbalance.Dispatcher.BeginInvoke((Action)(() =>
            {
                txtAllowedDisbalance.IsEnabled = status;
                if (status == true)
                {
                    txtAllowedDisbalance.Foreground = System.Windows.Media.Brushes.Black;
                }
            }));

            txtEarlyBalancingThld.Dispatcher.BeginInvoke((Action)(() =>
            {
                txtEarlyBalancingThld.IsEnabled = status;
                if (status == true)
                {
                    txtEarlyBalancingThld.Foreground = System.Windows.Media.Brushes.Black;
                }
                
            }));

            txtAiLogicHighThld.Dispatcher.BeginInvoke((Action)(() =>
            {
                txtAiLogicHighThld.IsEnabled = status;
                if (status == true)
                {
                    txtAiLogicHighThld.Foreground = System.Windows.Media.Brushes.Black;
                }
                
            }));

            txtAiLogicLowThld.Dispatcher.BeginInvoke((Action)(() =>
            {
                txtAiLogicLowThld.IsEnabled = status;
                if (status == true)
                {
                    txtAiLogicLowThld.Foreground = System.Windows.Media.Brushes.Black;
                }
                
                
            }));

            cbContinuousBalancing.Dispatcher.BeginInvoke((Action)(() =>
            {
                cbContinuousBalancing.IsEnabled = status;
                if (status == true)
                {
                    cbContinuousBalancing.Foreground = System.Windows.Media.Brushes.Black;
                }
                
                
            }));

            cbTemperatureSensorType.Dispatcher.BeginInvoke((Action)(() =>
            {
                cbTemperatureSensorType.IsEnabled = status;
                if (status == true)
                {
                    cbTemperatureSensorType.Foreground = System.Windows.Media.Brushes.Black;
                }
                
                
            }));

            cbTemperatureSensorMode.Dispatcher.BeginInvoke((Action)(() =>
            {
                cbTemperatureSensorMode.IsEnabled = status;
                if (status == true)
                {
                    cbTemperatureSensorMode.Foreground = System.Windows.Media.Brushes.Black;
                }
                
                
            }));

            txtSleepModeEntryTmo.Dispatcher.BeginInvoke((Action)(() =>
            {
                txtSleepModeEntryTmo.IsEnabled = status;
                if (status == true)
                {
                    txtSleepModeEntryTmo.Foreground = System.Windows.Media.Brushes.Black;
                }
                
            }));

            btnUploadSett0.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (btnUploadSett0.IsFocused == false)
                {
                    btnUploadSett0.IsEnabled = status;
                }
            }));

            btnUploadSett1.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (btnUploadSett1.IsFocused == false)
                {
                    btnUploadSett1.IsEnabled = status;
                }
            }));


            btnLoadSett0.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (btnLoadSett0.IsFocused == false)
                {
                    btnLoadSett0.IsEnabled = status;
                }
            }));

            btnSaveSett0.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (btnSaveSett0.IsFocused == false)
                {
                    btnSaveSett0.IsEnabled = status;
                }
            }));

            btnUploadSett2.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (btnUploadSett2.IsFocused == false)
                {
                    btnUploadSett2.IsEnabled = status;
                }
            }));

            btnUploadSett3.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (btnUploadSett3.IsFocused == false)
                {
                    btnUploadSett3.IsEnabled = status;
                }
            }));


            btnUpdateFirmware.Dispatcher.BeginInvoke((Action)(() =>
            {
                btnUpdateFirmware.IsEnabled = status;

            }));
            btnResetBMS0.Dispatcher.BeginInvoke((Action)(() =>
            {
                btnResetBMS0.IsEnabled = status;

            }));
            btnResetBMS1.Dispatcher.BeginInvoke((Action)(() =>
            {
                btnResetBMS1.IsEnabled = status;

            }));
            btnSyncNetwork.Dispatcher.BeginInvoke((Action)(() =>
            {
                btnSyncNetwork.IsEnabled = status;

            }));

       

            rBCtrlActiveId.Dispatcher.BeginInvoke((Action)(() =>
            {
                rBCtrlActiveId.IsEnabled = status;
            }));

            rBCtrlNetwork.Dispatcher.BeginInvoke((Action)(() =>
            {
                rBCtrlNetwork.IsEnabled = status;
            }));

            btnBalOn.Dispatcher.BeginInvoke((Action)(() =>
            {
                btnBalOn.IsEnabled = status;

            }));

            btnBalOff.Dispatcher.BeginInvoke((Action)(() =>
            {
                btnBalOff.IsEnabled = status;

            }));

            btnDO1On.Dispatcher.BeginInvoke((Action)(() =>
            {
                btnDO1On.IsEnabled = status;

            }));

            btnDO1Off.Dispatcher.BeginInvoke((Action)(() =>
            {
                btnDO1Off.IsEnabled = status;

            }));

            btnDO2On.Dispatcher.BeginInvoke((Action)(() =>
            {
                btnDO2On.IsEnabled = status;

            }));

            btnDO2Off.Dispatcher.BeginInvoke((Action)(() =>
            {
                btnDO2Off.IsEnabled = status;

            }));

            rBFwActiveId.Dispatcher.BeginInvoke((Action)(() =>
            {
                rBFwActiveId.IsEnabled = status;
            }));

            rBFwNetwork.Dispatcher.BeginInvoke((Action)(() =>
            {
                rBFwNetwork.IsEnabled = status;
            }));

            // The node-count box is enabled only when status is true and network upload is
            // selected.
            txtFwNetwork.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (status == true)
                {
                    if (rBFwNetwork.IsChecked == true)
                    {
                        txtFwNetwork.IsEnabled = status;
                        txtFwNetwork.Background = System.Windows.Media.Brushes.White;
                        if (status == true)
                        {
                            txtFwNetwork.Foreground = System.Windows.Media.Brushes.Black;
                        }
                        else
                        {
                            txtFwNetwork.Foreground = System.Windows.Media.Brushes.Gray;
                        }
                    }
                    else
                    {
                        txtFwNetwork.IsEnabled = false;
                        txtFwNetwork.Background = System.Windows.Media.Brushes.White;
                        txtFwNetwork.Foreground = System.Windows.Media.Brushes.Gray;
                    }
                }
                else
                {
                    txtFwNetwork.IsEnabled = false;
                    txtFwNetwork.Background = System.Windows.Media.Brushes.White;
                    txtFwNetwork.Foreground = System.Windows.Media.Brushes.Gray;
                }

            }));

            
                // Disabling also clears firstSettingsRead immediately on the calling thread, so
                // FillSettingsWindow will enable the controls again on the next read.
                if (status == false)
                {
                    firstSettingsRead = false;
                }
            
        }

        /// <summary>
        /// Works like InitAfterBmsConnected, but for an ID change on an open link. It keeps the
        /// buffers, the interface state and bmsTypeCnt, and clears the per-field states, limits and
        /// identity flags so the new module is read from scratch.
        /// </summary>
        public void InitAfterActiveModuleChanged()
        {
            ControlSettingsOnCommunicationChanges(false);
            firstSettingsRead = false;

            settingsWindow.SetMinMaxInvalid();

            foreach (KeyValuePair<string, RegisterQuattro> key in settingsFields.ToList())
            {
                RegisterQuattro item;
                item = settingsFields[key.Key];
                item.registerComboBoxState = ComboBoxState_e.ValueNotSet;
                settingsFields[key.Key] = item;
            }
            oldPeripheralsComboBoxValue = "";
            settingsFetchFromBmsStoped = false;

            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                DehighlightFields();

            }));

            settingsState = SettingsState_e.SettingsBufferEmpty;
            LiveDataTab.cellViewMinMaxKnown = false;
            lastKnownFwVer = 0;
            lastKnownHwVer = 0;

            IDTab.serialKnown = false;
            IDTab.deviceKnown = false;


            wrongSettingsComboSelected = false;
            configLoadFromFile = false;
            wrongSettingsTxBoxSelected = false;

            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                ComboBox cmbBox;

                cmbBox = gridLiveData.FindName(cbTemperatureSensorType.Name) as ComboBox;
                cmbBox.ClearValue(BackgroundProperty);

                cmbBox = gridLiveData.FindName(cbTemperatureSensorMode.Name) as ComboBox;
                cmbBox.ClearValue(BackgroundProperty);


                cmbBox = gridLiveData.FindName(cbContinuousBalancing.Name) as ComboBox;
                cmbBox.ClearValue(BackgroundProperty);
            }));
        }

        /// <summary>
        /// Polling loop of the background task. Each outer pass resets device state, searches for a
        /// port, and then, while the port is open, alternates between the bootloader phase and the
        /// operating phase. Each operating pass reads identity until the device is known, then the
        /// chart range and limits, sends one queued command, reads the active tab's block and,
        /// every fourth pass, refreshes the other block and the live view. Both inner loops park on
        /// the lock when another thread raises needInterface.
        /// </summary>
        private void ModbusCommunication()
        {

            while (isTaskRunning)
            {
                // Held for each whole pass; other threads get the link only while this thread
                // waits in Monitor.Wait.
                lock (_interfaceLocker)
                {
                    settingsWindow.SetMinMaxInvalid();
                    // Every outer pass starts from a clean device state, so a reconnect reads
                    // everything again.
                    InitAfterBmsConnected();
                    try
                    {


                        bmsInterface.linkStatus = CommunicationInterface.E_linkStatus.SearchingForPeer;
                        // Keeps searching until a port is open and identified; clearing
                        // isTaskRunning ends the search.
                        while (bmsInterface.IsOpen == false || bmsInterface.goodPort == "None")
                        {
                            if (isTaskRunning == false)
                            {
                                break;
                            }
                            bmsInterface.SearchForInterface(ref isTaskRunning);
                        }
                        bmsInterface.linkStatus = CommunicationInterface.E_linkStatus.Up;
                    }
                    catch (Exception ex)
                    {
                        // Only the first failure builds its message.
                        if (!errorReported[1])
                        {
                            errorReported[1] = true;
                            String errorText = "Comm Error scanning ports: " + ex.Message;
                        }
                    }

                    while (bmsInterface.IsOpen && isTaskRunning)
                    {
                        // Runs while the interface is marked InBootloader. A successful Modbus
                        // probe switches to Operating. Otherwise a successful bootloader probe
                        // keeps the state and enables the upload controls, and when both probes
                        // fail the upload controls are disabled. Passes without a Modbus answer
                        // repeat once per second.
                        while (bmsInterface.interfaceState == CommunicationInterface.E_intefaceStates.InBootloader && isTaskRunning)
                        {
                            byte[] rxIdBuffer = new byte[12];
                            // Signals the waiting thread and releases the lock until that thread
                            // pulses back.
                            if (needInterface)
                            {
                                interfaceCanBeUsed.Set();
                                Monitor.Wait(_interfaceLocker);
                            }
                            else if (bmsInterface.ModbusProbe())
                            {
                                btnUpdateFirmware.Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    btnUpdateFirmware.IsEnabled = false;
                                }));

                                rBFwActiveId.Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    rBFwActiveId.IsEnabled = false;
                                }));

                                rBFwNetwork.Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    rBFwNetwork.IsEnabled = false;
                                }));

                                txtFwNetwork.Dispatcher.BeginInvoke((Action)(() =>
                                {
                                   
                                    txtFwNetwork.IsEnabled = false;
                                }));
                                
                                // An I/O error on the timeout call ends the bootloader phase
                                // without switching to Operating.
                                if (bmsInterface.SetReadTimeout(100) == CommunicationInterface.E_operationStatus.IOException)
                                {
                                    break;
                                }

                                bmsInterface.interfaceState = CommunicationInterface.E_intefaceStates.Operating;
                            }
                            else
                            {
                                if (bmsInterface.ZalvatiaProbe(ref rxIdBuffer))
                                {
                                    bmsInterface.interfaceState = CommunicationInterface.E_intefaceStates.InBootloader;

                                    btnUpdateFirmware.Dispatcher.BeginInvoke((Action)(() =>
                                    {
                                        btnUpdateFirmware.IsEnabled = true;
                                    }));

                                    rBFwActiveId.Dispatcher.BeginInvoke((Action)(() =>
                                    {
                                        rBFwActiveId.IsEnabled = true;
                                    }));

                                    rBFwNetwork.Dispatcher.BeginInvoke((Action)(() =>
                                    {
                                        rBFwNetwork.IsEnabled = true;
                                    }));

                                    txtFwNetwork.Dispatcher.BeginInvoke((Action)(() =>
                                    {
                                        
                                            if (rBFwNetwork.IsChecked == true)
                                            {
                                                txtFwNetwork.IsEnabled = true;
                                            }
                                            else
                                            {
                                                txtFwNetwork.IsEnabled = false;
                                            }
                                        
                                    }));

                                    bmsID_last6 = "";
                                    // Bytes 9..11 of the probe reply give the six hex digits of
                                    // bmsID_last6. For example, 0A 1B 2C gives '0A1B2C'.
                                    for (int i = 9; i < 12; i++)
                                    {
                                        bmsID_last6 = bmsID_last6 + rxIdBuffer[i].ToString("X2");
                                    }
                                }
                                else
                                {
                                    btnUpdateFirmware.Dispatcher.BeginInvoke((Action)(() =>
                                    {
                                        btnUpdateFirmware.IsEnabled = false;
                                    }));

                                    rBFwActiveId.Dispatcher.BeginInvoke((Action)(() =>
                                    {
                                        rBFwActiveId.IsEnabled = false;
                                    }));

                                    rBFwNetwork.Dispatcher.BeginInvoke((Action)(() =>
                                    {
                                        rBFwNetwork.IsEnabled = false;
                                    }));

                                    txtFwNetwork.Dispatcher.BeginInvoke((Action)(() =>
                                    {
                                        txtFwNetwork.IsEnabled = false;
                                    }));
                                }

                                System.Threading.Thread.Sleep(1000);
                            }
                        }

                        // Operating phase, repeated until the interface state changes or polling
                        // stops.
                        while (bmsInterface.interfaceState == CommunicationInterface.E_intefaceStates.Operating && isTaskRunning)
                        {

                            // Parks here when another thread wants the link, then continues the
                            // pass once pulsed.
                            if (needInterface)
                            {
                                interfaceCanBeUsed.Set();
                                Monitor.Wait(_interfaceLocker);
                            }

                            // The tab selector picks the settings block for 1 and the live block
                            // otherwise.
                            ushort tabIndex = mainTabInfo.mainTabIndex;
                            switch (tabIndex)
                            {
                                case 0:
                                    tabStartAddr = 0;
                                    tabRegs = LiveRegistersCnt;
                                    break;
                                case 1:
                                    tabStartAddr = REGS_TO_READ;
                                    tabRegs = SettRegistersCnt;
                                    break;
                                default:
                                    tabStartAddr = 0;
                                    tabRegs = LiveRegistersCnt;
                                    break;
                            }

                            bool transmissionResult = false;

                            if (bmsInterface.IsOpen)
                            {
                                try
                                {
                                    if (IDTab.deviceKnown == false)
                                    {
                                        transmissionResult = false;
                                        // Reads four registers from address 150: word 0 is the
                                        // hardware version and word 1 the firmware version.
                                        transmissionResult = modbusDriver.SendFc3(activeModuleId, 150, 4, ref rxBuffer, tBoxTx, tBoxRx);

                                        if (transmissionResult == true)
                                        {
                                            transmissionResult = false;
                                            UInt16 firstFwVer = rxBuffer[1];
                                            UInt16 firstHardwareVer = rxBuffer[0];

                                            byte firstHardwareVerLo = (byte)((firstHardwareVer) & 0xFF);
                                            byte firstHardwareVerHi = (byte)((firstHardwareVer >> 8) & 0xFF);

                                            // Counts identical reads; a change in either version
                                            // restarts the count.
                                            bmsTypeCnt++;
                                            if (lastKnownFwVer != firstFwVer)
                                            {
                                                lastKnownFwVer = firstFwVer;
                                                bmsTypeCnt = 0;
                                            }

                                            if (lastKnownHwVer != firstHardwareVer)
                                            {
                                                lastKnownHwVer = firstHardwareVer;
                                                bmsTypeCnt = 0;
                                            }

                                            labelFirmwareVersion = (firstFwVer).ToString();
                                            // The hardware version shows its low byte first, so
                                            // 0x0201 shows as '1.2'.
                                            labelHardwareVersion = (firstHardwareVerLo).ToString() + "." + (firstHardwareVerHi).ToString();


                                        }


                                        if (IDTab.serialKnown == false)
                                        {
                                            transmissionResult = false;
                                            // Ten registers from address 150 carry the serial. The
                                            // first 12 bytes of its UTF-8 form are shown as
                                            // dash-separated hex, and bytes 9..11 also refresh
                                            // bmsID_last6.
                                            transmissionResult = modbusDriver.SendFc3(activeModuleId, 150, 10, ref rxBuffer, tBoxTx, tBoxRx);
                                            if (transmissionResult == true)
                                            {
                                                transmissionResult = false;
                                                string rxSerial = idTab.GetSerialNumber(rxBuffer);
                                                byte[] rxSerialArray = System.Text.Encoding.UTF8.GetBytes(rxSerial);

                                                string tmpSN = "";
                                                bmsID_last6 = "";
                                                for (int i = 0; i < 12; i++)
                                                {
                                                    tmpSN = tmpSN + rxSerialArray[i].ToString("X2") + "-";
                                                    if (i > 8)
                                                    {
                                                        bmsID_last6 = bmsID_last6 + rxSerialArray[i].ToString("X2");
                                                    }

                                                }
                                                // Removes the trailing dash.
                                                tmpSN = tmpSN.Remove(tmpSN.Length - 1);
                                                labelHardwareSerial = tmpSN;

                                                IDTab.serialKnown = true;

                                            }
                                        }


                                        // Identity is trusted once the count passes 2 with both
                                        // versions non-zero; until then each pass pauses 5 ms.
                                        if (bmsTypeCnt > 2 && lastKnownFwVer != 0 && lastKnownHwVer != 0)
                                        {
                                            IDTab.deviceKnown = true;
                                        }
                                        else
                                        {
                                            Thread.Sleep(5);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (!errorReported[2])
                                    {
                                        errorReported[2] = true;
                                        String errorText = "Comm Error reading device info: " + ex.Message;
                                    }
                                }
                            }

                            if (bmsInterface.IsOpen)
                            {
                                try
                                {
                                    if (IDTab.deviceKnown == true)
                                    {
                                        if (LiveDataTab.cellViewMinMaxKnown == false)
                                        {
                                            // Reads the settings block once per connection to set
                                            // the chart range. Settings are also copied in when
                                            // refresh is not paused and the limits are known.
                                            transmissionResult = modbusDriver.SendFc3(activeModuleId, REGS_TO_READ, SettRegistersCnt, ref rxBuffer, tBoxTx, tBoxRx);
                                            if (transmissionResult == true)
                                            {
                                              

                                                if (!settingsFetchFromBmsStoped && settingsWindow.KnownMinMax == true)
                                                {
                                                    settingsWindow.FillData(rxBuffer);
                                                }


                                                if (settingsWindow.underVoltageDetThreshold != 0 && settingsWindow.overVoltageDetThreshold != 0)
                                                {//only updates chart ranges if settings are already loaded
                                                    // Example: thresholds 280 and 365 give 2.7 and 3.75
                                                    // V. The top is raised to the highest cell + 0.2 V
                                                    // when a cell is above the over-voltage threshold.
                                                    double tempMin = settingsWindow.underVoltageDetThreshold / 100.0 - 0.1;
                                                    double tempMax = settingsWindow.overVoltageDetThreshold / 100.0 + 0.1;

                                                    if (liveDataWindow.maxCellVoltage > (settingsWindow.overVoltageDetThreshold * 10))
                                                    {
                                                        tempMax = liveDataWindow.maxCellVoltage / 1000.0 + 0.2;
                                                    }


                                                    chartMinRange = tempMin;
                                                    chartMaxRange = tempMax;

                                                    // During an update or restart the chart shows the
                                                    // full 1–4.8 V, while chartMinRange and
                                                    // chartMaxRange keep the computed values.
                                                    if(updateInProgress == true || restartInProgress == true)
                                                    {
                                                        tempMin = 1;
                                                        tempMax = 4.8F;
                                                    }


                                                    this.Dispatcher.BeginInvoke((Action)(() =>
                                                    {
                                                        SetCellChartRanges(tempMin, tempMax);
                                                    }));
                                                    Thread.Sleep(10);
                                                    // Set only when both thresholds are non-zero, so
                                                    // this read repeats until settings have arrived.
                                                    LiveDataTab.cellViewMinMaxKnown = true;

                                                }
                                            }
                                        }
                                        

                                        // Limits are fetched until accepted. The device's limits
                                        // for the cell-count slot must be exactly 4 and 16;
                                        // otherwise they are requested again on the next pass.
                                        if (settingsWindow.KnownMinMax == false && GetSettingsMinMaxVals(ener, SettRegistersCnt, ref minSettingsValues, ref maxSettingsValues) && minSettingsValues[0] == 4 && maxSettingsValues[0] == 16)
                                        {
                                            this.Dispatcher.BeginInvoke((Action)(() =>
                                            {
                                                SetSettingsToolTips();

                                            }));
                                            Thread.Sleep(5);
                                            settingsWindow.SetMinMaxValid();
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (!errorReported[3])
                                    {
                                        errorReported[3] = true;
                                        String errorText = "Comm Error reading min/max values: " + ex.Message;
                                    }
                                }
                            }

                            if (bmsInterface.IsOpen)
                            {
                                try
                                {
                                    // Only one queued command is sent per pass, in the priority
                                    // order of this chain. Each flag is cleared only after the
                                    // port reported open, so a command stays queued while it is
                                    // not.
                                    if (restartBmsFlag || restartBmsBroadcastFlag)
                                    {
                                        Thread.Sleep(20);

                                        if (ener.getPortOpenStatus == true)
                                        {
                                            if (restartBmsFlag)
                                            {
                                                ener.ResetBMSField(activeModuleId, (byte)ResetType.RESTART_BMS);
                                            }
                                            else if (restartBmsBroadcastFlag)
                                            {
                                                ener.ResetBMSFieldBroadcast(0, (byte)ResetType.RESTART_BMS);
                                            }

                                            Thread.Sleep(20);

                                            restartBmsFlag = false;
                                            restartBmsBroadcastFlag = false;
                                            
                                        }
                                    }
                                    else if (networkSyncFlag)
                                    {
                                        Thread.Sleep(20);
                                        if (ener.getPortOpenStatus == true)
                                        {
                                            ener.NetworkSynchronization(0);
                                            Thread.Sleep(20);
                                            networkSyncFlag = false;
                                        }
                                    }
                                    else if (ctrlBalFlag)
                                    {
                                        Thread.Sleep(20);
                                        if (ener.getPortOpenStatus == true)
                                        {
                                            ener.ControlCommand(ctrlId, 6, ctrlBalType);
                                            Thread.Sleep(20);
                                            ctrlBalFlag = false;
                                        }
                                    }
                                    else if (ctrlDO1Flag)
                                    {
                                        Thread.Sleep(20);
                                        if (ener.getPortOpenStatus == true)
                                        {
                                            ener.ControlCommand(ctrlId, 7, ctrlDO1Type);
                                            Thread.Sleep(20);
                                            ctrlDO1Flag = false;
                                        }
                                    }
                                    else if (ctrlDO2Flag)
                                    {
                                        Thread.Sleep(20);
                                        if (ener.getPortOpenStatus == true)
                                        {
                                            ener.ControlCommand(ctrlId, 8, ctrlDO2Type);
                                            Thread.Sleep(20);
                                            ctrlDO2Flag = false;
                                        }
                                    }

                                }
                                catch (Exception ex)
                                {
                                    if (!errorReported[5])
                                    {
                                        errorReported[5] = true;
                                        String errorText = "Comm Error sending commands: " + ex.Message;
                                    }
                                }
                            }


                            if (bmsInterface.IsOpen)
                            {
                                try
                                {
                                    transmissionResult = false;
                                    // The active tab's block goes to rxBuffer, and
                                    // transmissionResult then decides whether it is decoded below.
                                    transmissionResult = modbusDriver.SendFc3(activeModuleId, tabStartAddr, tabRegs, ref rxBuffer, tBoxTx, tBoxRx);
                                }
                                catch (Exception ex)
                                {
                                    if (!errorReported[4])
                                    {
                                        errorReported[4] = true;
                                        String errorText = "Comm Error reading active tab: " + ex.Message;
                                    }
                                }
                            }

                            if (transmissionResult == true)
                            {
                                UInt16 regNumPerUsedTabLocal = 0;
                                UInt16 startAddrLocal = 0;

                                if (bmsInterface.IsOpen)
                                {
                                    try
                                    {
                                        bmsInterface.SetStateOperating();

                                        switch (tabIndex)
                                        {
                                            case 0:
                                                liveDataWindow.FillData(rxBuffer, true);
                                                break;
                                            case 1:
                                                // The settings block is taken only when refresh is
                                                // not paused, the limits are known and the state is
                                                // SettingsViewUpdated or SettingsBufferEmpty. The
                                                // state then becomes SettingsInBuffer.
                                                if (!settingsFetchFromBmsStoped && settingsWindow.KnownMinMax == true)
                                                {
                                                    if (settingsState == SettingsState_e.SettingsViewUpdated || settingsState == SettingsState_e.SettingsBufferEmpty)
                                                    {
                                                        restartStopSettings = false;
                                                        settingsState = SettingsState_e.SettingsInBuffer;
                                                        settingsWindow.FillData(rxBuffer);
                                                    }

                                                }
                                                break;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        if (!errorReported[7])
                                        {
                                            errorReported[7] = true;
                                            String errorText = "Comm Error filling active tab: " + ex.Message;
                                        }
                                    }
                                }


                                if (bmsInterface.IsOpen)
                                {
                                    try
                                    {
                                        // Counts down 3, 2, 1, 0, so the other-block refresh
                                        // happens on every fourth successful pass, alternating
                                        // settings (first) and live data.
                                        if (tickToRefreshInactiveTabs > 0)
                                        {
                                            tickToRefreshInactiveTabs--;
                                        }
                                        else
                                        {
                                            tickToRefreshInactiveTabs = 3;
                                            tabToRead++;
                                            if (tabToRead > 1)
                                            {
                                                tabToRead = 0;
                                            }

                                            switch (tabToRead)
                                            {
                                                case 0:
                                                    regNumPerUsedTabLocal = LiveRegistersCnt;
                                                    startAddrLocal = 0;
                                                    break;
                                                case 1:
                                                    regNumPerUsedTabLocal = SettRegistersCnt;
                                                    startAddrLocal = REGS_TO_READ;
                                                    break;
                                                default:
                                                    regNumPerUsedTabLocal = LiveRegistersCnt;
                                                    startAddrLocal = 0;
                                                    break;
                                            }

                                            // Uses its own buffer, so the active-tab data in
                                            // rxBuffer is not overwritten.
                                            bool inactiveTabResult = modbusDriver.SendFc3(activeModuleId, startAddrLocal, regNumPerUsedTabLocal, ref rxBuffer_local, tBoxTx, tBoxRx);

                                            if (inactiveTabResult == true)
                                            {
                                                switch (tabToRead)
                                                {
                                                    case 0:
                                                        liveDataWindow.FillData(rxBuffer_local, true);
                                                        liveDataWindow_Buf = liveDataWindow;

                                                        // The live view is drawn only when the interface is
                                                        // operating and no update or restart is running;
                                                        // otherwise it is blanked.
                                                        if (bmsInterface.IsOperating && updateInProgress == false && restartInProgress == false)
                                                            this.Dispatcher.BeginInvoke((Action)(() =>
                                                            {
                                                                FillLiveDataWindow(liveDataWindow, MIN_CELL_NUM, MAX_CELL_NUM);
                                                            }));
                                                        else
                                                            this.Dispatcher.BeginInvoke((Action)(() =>
                                                            {
                                                                FillEmptyLiveDataWindow();
                                                            }));

                                                        Thread.Sleep(20);
                                                        break;
                                                    case 1:
                                                        if (!settingsFetchFromBmsStoped && settingsWindow.KnownMinMax == true)
                                                        {
                                                            // Here the settings block is accepted in
                                                            // SettingsChecked or SettingsBufferEmpty.
                                                            if (settingsState == SettingsState_e.SettingsChecked || settingsState == SettingsState_e.SettingsBufferEmpty)
                                                            {
                                                                restartStopSettings = false;
                                                                settingsState = SettingsState_e.SettingsInBuffer;
                                                                settingsWindow.FillData(rxBuffer_local);
                                                            }

                                                        }
                                                        break;
                                                }

                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        if (!errorReported[8])
                                        {
                                            errorReported[8] = true;
                                            String errorText = "Comm Error refreshing inactive tabs: " + ex.Message;
                                        }
                                    }
                                }
                            }




                            // A timed-out port or a lost link resets device state.
                            // InitAfterBmsConnected sets the state to Opened, which ends this
                            // phase.
                            if (bmsInterface.IsOpen == false && bmsInterface.PortTimeouted == true)
                            {
                                InitAfterBmsConnected();
                            }
                            else if (bmsInterface.linkStatus == CommunicationInterface.E_linkStatus.Lost)
                            {
                                InitAfterBmsConnected();

                            }
                        }//End of port operating while test

                        // After the operating phase, probes again. A Modbus answer resumes
                        // operating; a bootloader answer blanks the version labels and enters the
                        // bootloader phase.
                        if (bmsInterface.interfaceState == CommunicationInterface.E_intefaceStates.Opened && isTaskRunning)
                        {
                            byte[] rxIdBuffer = new byte[12];
                            if (bmsInterface.ModbusProbe())
                            {
                                bmsInterface.interfaceState = CommunicationInterface.E_intefaceStates.Operating;
                            }
                            else if (bmsInterface.ZalvatiaProbe(ref rxIdBuffer))
                            {
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    lblHardwareVersion.Text = "-- --";
                                    lblFirmwareVersion.Text = "-- --";
                                    lblProductNumber.Text = "-- -- -- --";
                                }));
                                bmsInterface.interfaceState = CommunicationInterface.E_intefaceStates.InBootloader;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the current connection status text.
        /// </summary>
        public String GetStatusString()
        {
            return lblComStatus.Content.ToString();
        }

        /// <summary>
        /// Fetches the minimum and then the maximum limits for regQuantity settings registers and
        /// copies them into the caller's arrays. It returns false as soon as either request fails;
        /// a failed maximum request leaves the new minimums already copied.
        /// </summary>
        private bool GetSettingsMinMaxVals(EnerBus EN, byte regQuantity, ref short[] minValues, ref short[] maxValues)
        {
            short[] localBuffer = new short[regQuantity];

            if (EN.GetSettingsValues(activeModuleId, regQuantity, (byte)SettingsType.MIN_VALUES, ref localBuffer))
            {
                Array.Copy(localBuffer, minValues, minValues.Length);
            }
            else
            {
                return false;
            }

            if (EN.GetSettingsValues(activeModuleId, regQuantity, (byte)SettingsType.MAX_VALUES, ref localBuffer))
            {
                Array.Copy(localBuffer, maxValues, maxValues.Length);
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Invalidates limits, identity, serial and chart range, so the polling loop reads them all
        /// again: identity first, then chart range and limits.
        /// </summary>
        public void MarkToUpdateSettingsMinMax()
        {
            settingsWindow.SetMinMaxInvalid();

            IDTab.deviceKnown = false;

            LiveDataTab.cellViewMinMaxKnown = false;

            IDTab.serialKnown = false;
        }


        /// <summary>
        /// Rounds to tenths (half up), then to an even tenth: odd values move down for MIN and up
        /// for MAX, and an even MIN moves down a further 0.2. Examples: MIN 2.5 gives 2.4, MIN 2.6
        /// gives 2.4, MAX 3.75 gives 3.8 and MAX 3.8 stays 3.8. The result for MIN always lies
        /// below its rounded tenth.
        /// </summary>
        private double RoundToTwoTenths(double value, string minMax)//For charts, they need 0.2 increments to be valid.
        {
            double vd1 = Math.Truncate(value * 10);

            if (((value * 10) - vd1) >= 0.5)
            {
                vd1 = vd1 + 1;
            }
            if ((vd1 % 2 != 0))
            {
                if (minMax == "MIN")
                {
                    //It should move DOWN for charts
                    vd1 = vd1 - 1;
                }
                else if (minMax == "MAX")
                {
                    //It should move UP for charts
                    vd1 = vd1 + 1;
                }
            }
            else if ((vd1 % 2 == 0) && (minMax == "MIN"))
            {
                vd1 = vd1 - 2;
            }

            return vd1 / 10.0;
        }

        /// <summary>
        /// Rounds with Math.Round's default midpoint rule (to even) at three decimals; for example,
        /// 3.6504 becomes 3.65.
        /// </summary>
        private double RoundToThousadth(double value)
        {

            double vd1 = Math.Round(value, 3);

            return vd1;
        }

        /// <summary>
        /// Returns the selected pair, or, with no selection, a new '-' pair built with (1, true).
        /// </summary>
        private KeyValuePair<String, ZalvatiaComboBoxItem> GetComboBoxSelectedItemKeyValuePair(ref ComboBox box)
        {
            if (box.SelectedItem != null)
            {
                return (KeyValuePair<String, ZalvatiaComboBoxItem>)box.SelectedItem;
            }
            else
            {
                return new KeyValuePair<String, ZalvatiaComboBoxItem>("-", new ZalvatiaComboBoxItem(1, true));
            }

        }

        /// <summary>
        /// Returns the selected key, or '-' when nothing is selected.
        /// </summary>
        private String GetComboBoxSelectedItemName(ref ComboBox box)
        {
            if (box.SelectedItem != null)
            {
                return ((KeyValuePair<String, ZalvatiaComboBoxItem>)box.SelectedItem).Key;
            }
            else
            {
                return "-";
            }

        }

        /// <summary>
        /// Recomputes wrongSettingsComboSelected. A combobox whose selected item is not enabled
        /// gets the warning colours, and its saved hover brush turns white to match.
        /// </summary>
        public void ReportWrongSelectedComboSettings()
        {
            wrongSettingsComboSelected = false;

            if (!GetComboBoxSelectedItemKeyValuePair(ref cbTemperatureSensorType).Value.IsEnabled)
            {
                cbTemperatureSensorType.Background = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#D06709");
                cbTemperatureSensorType.Foreground = System.Windows.Media.Brushes.White;
                cbTemperatureSensorTypeTxtColor = System.Windows.Media.Brushes.White;
                wrongSettingsComboSelected = true;
            }

            if (!GetComboBoxSelectedItemKeyValuePair(ref cbTemperatureSensorMode).Value.IsEnabled)
            {
                cbTemperatureSensorMode.Background = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#D06709");
                cbTemperatureSensorMode.Foreground = System.Windows.Media.Brushes.White;
                cbTemperatureSensorModeTxtColor = System.Windows.Media.Brushes.White;
                wrongSettingsComboSelected = true;
            }



            if (!GetComboBoxSelectedItemKeyValuePair(ref cbContinuousBalancing).Value.IsEnabled)
            {
                cbContinuousBalancing.Background = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#D06709");
                cbContinuousBalancing.Foreground = System.Windows.Media.Brushes.White;
                cbContinuousBalancingTxtColor = System.Windows.Media.Brushes.White;
                wrongSettingsComboSelected = true;
            }

        }

        /// <summary>
        /// Updates the clock label every 200 ms.
        /// </summary>
        private void InitClockTimer(DispatcherTimer tim)
        {
            tim.Tick += new EventHandler(DateTimer_tick);
            tim.Interval = new System.TimeSpan(0, 0, 0, 0, 200);
            tim.Start();
        }

        private void DateTimer_tick(object sender, EventArgs e)
        {
            DateTime clk = DateTime.Now;

            lblDateAndTime.Content = clk.ToString(this.cultInfo);
        }

        /// <summary>
        /// Runs the blink countdowns every 100 ms.
        /// </summary>
        private void InitBlinkTimer(DispatcherTimer tim)
        {
            tim.Tick += new EventHandler(BlinkTimer_tick);
            tim.Interval = new System.TimeSpan(0, 0, 0, 0, 100);
            tim.Start();
        }

        /// <summary>
        /// Each countdown loses 100 ms per tick and acts once when it reaches zero or below. The
        /// settings box is reverted to its old value in normal colours, and the Tx and Rx boxes
        /// return to their idle background. A delay of 1000 ms therefore acts on the tenth tick.
        /// </summary>
        private void BlinkTimer_tick(object sender, EventArgs e)
        {
            if (blinkDelay > 0)
            {
                blinkDelay = blinkDelay - blinkTimer.Interval.Milliseconds;
                if (blinkDelay <= 0)
                {
                    blinkTextBox.Background = System.Windows.Media.Brushes.White;
                    blinkTextBox.Foreground = System.Windows.Media.Brushes.Black;

                    blinkTextBox.Text = oldBoxValue.ToString();
                }
            }

            if (txBoxBlinkDelay > 0)
            {
                txBoxBlinkDelay = txBoxBlinkDelay - blinkTimer.Interval.Milliseconds;
                if (txBoxBlinkDelay <= 0)
                {
                    tBoxTx.Background = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#184180");
                }
            }

            if (rxBoxBlinkDelay > 0)
            {
                rxBoxBlinkDelay = rxBoxBlinkDelay - blinkTimer.Interval.Milliseconds;
                if (rxBoxBlinkDelay <= 0)
                {
                    tBoxRx.Background = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#184180");
                }
            }
        }

        /// <summary>
        /// Schedules a revert of txtBox to oldBoxValue after interval ms; a new call replaces any
        /// pending revert.
        /// </summary>
        public void SetTextBoxBlink(TextBox txtBox, int interval, double oldBoxValue)
        {
            blinkDelay = interval;
            blinkTextBox = txtBox;
            this.oldBoxValue = oldBoxValue;
        }

        /// <summary>
        /// Returns the Tx box to its idle colour after 200 ms, which is two blink ticks.
        /// </summary>
        public void SetTxBoxBlink()
        {
            txBoxBlinkDelay = 200;
        }

        /// <summary>
        /// Returns the Rx box to its idle colour after 200 ms.
        /// </summary>
        public void SetRxBoxBlink()
        {
            rxBoxBlinkDelay = 200;
        }

        /// <summary>
        /// Refreshes status, live data and settings every 500 ms.
        /// </summary>
        private void InitGUITimer(System.Windows.Forms.Timer tim)
        {
            tim.Tick += new EventHandler(GUITimer_tick);
            tim.Interval = 500;
            tim.Start();
        }

        /// <summary>
        /// Periodic UI refresh in three independent parts, each catching its own errors. The first
        /// sets the connection status text from the interface and link state. The second draws or
        /// blanks the live data. The third fills the settings view when a block is ready and
        /// refresh is not paused, and blanks it when not operating or after an update or reset.
        /// </summary>
        private void GUITimer_tick(object sender, EventArgs e)
        {
            try
            {
                // Removes the Device Manager shortcut on every tick. The NotInitialised branch
                // below adds it back, so it stays only while that state lasts.
                if (deviceManagerAdded == true)
                {
                    lblComStatus.MouseDown -= LblComStatus_Click;
                    lblComPort.MouseDown -= LblComStatus_Click;
                    lblComStatus.Cursor = Cursors.Arrow;
                    lblComStatus.ToolTip = "Port Status Indication";
                    deviceManagerAdded = false;
                }

                switch (bmsInterface.interfaceState)
                {


                    case CommunicationInterface.E_intefaceStates.Operating:
                        if (bmsInterface.linkStatus != CommunicationInterface.E_linkStatus.Lost)
                        {
                            lblComStatus.Content = "Connected to " + bmsID_last6 + " on " + bmsInterface.goodPort;
                        }
                        else
                        {
                            lblComStatus.Content = "Disconnected";
                        }

                        break;
                    case CommunicationInterface.E_intefaceStates.Searching:
                    case CommunicationInterface.E_intefaceStates.Opened:
                    case CommunicationInterface.E_intefaceStates.Closed:

                        switch (bmsInterface.linkStatus)
                        {
                            case CommunicationInterface.E_linkStatus.SearchingForPeer:
                                {
                                    // 'Auto' port selection shows a scan message; a manually
                                    // chosen port shows a connecting message.
                                    if (bmsInterface.manuaPortSelected == "Auto")
                                    {
                                        lblComStatus.Content = "Scanning Ports...";
                                    }
                                    else
                                    {
                                        lblComStatus.Content = "Connecting...";
                                    }
                                }
                                break;
                            case CommunicationInterface.E_linkStatus.Lost:
                                {
                                    lblComStatus.Content = "Disconnected";
                                }
                                break;
                            default:
                                break;
                        }
                        break;
                    case CommunicationInterface.E_intefaceStates.InBootloader:
                        if (bmsInterface.linkStatus != CommunicationInterface.E_linkStatus.Lost)
                        {
                            lblOnlineStatus.Content = " In Bootloader";
                            lblOnlineStatus2.Content = " In Bootloader";

                            if (bmsID_last6 != "000000")
                            {
                                lblComStatus.Content = "Connected to " + bmsID_last6 + " on " + bmsInterface.goodPort;
                            }
                            else
                            {
                                lblComStatus.Content = "Connecting...";
                            }

                        }
                        else
                        {
                            lblOnlineStatus.Content = " -";
                            lblOnlineStatus2.Content = " -";
                            lblComStatus.Content = "Disconnected";
                        }


                        break;
                    case CommunicationInterface.E_intefaceStates.NotInitialised:
                        lblComStatus.Content = "Not Connected";


                        if (deviceManagerAdded == false)
                        {
                            lblComStatus.MouseDown += LblComStatus_Click;
                            lblComPort.MouseDown += LblComStatus_Click;

                            lblComStatus.Cursor = Cursors.Hand;
                            lblComStatus.ToolTip = "Open Device Manager";
                            deviceManagerAdded = true;
                        }

                        break;
                }

            }
            catch (Exception ex)
            {
                if (!errorReported[12])
                {
                    errorReported[12] = true;
                    String errorText = "Comm Error in timer - connection status: " + ex.Message;
                }
            }

            try
            {
                // Invoke runs synchronously, so the chart is made visible before the live-data
                // refresh is queued.
                chartVoltages.Dispatcher.Invoke(new Action(() =>
                  {
                      chartVoltages.Visibility = Visibility.Visible;

                  }));
                if (
                    bmsInterface.IsOperating == true
                    && updateInProgress == false && restartInProgress == false
                    )
                {

                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        FillLiveDataWindow(liveDataWindow, MIN_CELL_NUM, MAX_CELL_NUM);
                    }));

                }

                else
                {
                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        FillEmptyLiveDataWindow();
                    }));
                }
            }
            catch (Exception ex)
            {
                if (!errorReported[13])
                {
                    errorReported[13] = true;
                    String errorText = "Comm Error in timer - BMS online status: " + ex.Message;
                }
            }

            try
            {
                // restartStopSettings keeps the view blank after an update or reset until the
                // polling loop takes in a new settings block.
                if (bmsInterface.IsOperating == true && restartStopSettings == false)
                {


                    if (settingsState == SettingsState_e.SettingsFilledIn && !settingsFetchFromBmsStoped)
                    {
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            FillSettingsWindow(settingsWindow);
                        }));
                    }

                }
                else
                {
                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        FillEmptySettingsWindow();
                    }));
                }

            }
            catch (Exception ex)
            {
                if (!errorReported[14])
                {
                    errorReported[14] = true;
                    String errorText = "Comm Error in timer - settings refresh: " + ex.Message;
                }
            }

        }

        /// <summary>
        /// Tells the polling loop which block to read: the first tab selects live data and every
        /// other tab selects the settings block.
        /// </summary>
        private void TConMainNew_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {

            if (this.tConMainNew.SelectedIndex == 0)
            {
                mainTabInfo.mainTabIndex = 0;
            }
            else
            {
                mainTabInfo.mainTabIndex = 1;
            }
        }

        /// <summary>
        /// Stops the timers and the polling flag and closes the port, then ends the process with
        /// Kill, which does not wait for background tasks.
        /// </summary>
        public void OnMainWindowClosing(object sender, CancelEventArgs e)
        {
            dTimerDateTime.Stop();
            blinkTimer.Stop();
            dGUITimer.Stop();
            isTaskRunning = false;
            if (bmsInterface.IsOpen)
            {
                bmsInterface.Close(true);
            }

            Process.GetCurrentProcess().Kill();
            Application.Current.Shutdown();
        }

        private static Window mainWindowRef;
    }
}
