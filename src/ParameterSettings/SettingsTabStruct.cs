/*
 * Holds a battery module's settings as raw register values copied from a received register block,
 * and extracts raw allowed minimum and maximum limits for one setting. FillData runs only while
 * MainWindow.settingsState is SettingsInBuffer and moves that state to SettingsFilledIn, so each
 * buffered block is applied once. The limit getters take a setting's start register and register
 * count and assemble one or two 16-bit words into an unsigned value, low word first. KnownMinMax
 * is a flag that only its two methods set and clear.
 */
using System.Collections.Generic;

namespace Battery_Insider
{
    public class SettingsTab
    {
        public ushort cellsInSeries;
        public ushort overVoltageDetThreshold;
        public ushort overVoltageRecThreshold;
        public ushort underVoltageDetThreshold;
        public ushort underVoltageRecThreshold;
        public short cellOverTempDetThreshold;
        public short cellOverTempRecThreshold;
        public short cellChgUnderTempDetThreshold;
        public short cellChgUnderTempRecThreshold;
        public short cellDsgUnderTempDetThreshold;
        public short cellDsgUnderTempRecThreshold;
        public ushort exceptionsRecoveryTmo;
        public ushort extNtcSensorType;
        public ushort extNtcSensorEnStatus;
        public ushort allowedCellDisbalance;
        public ushort earlyBalancingThreshold;
        public ushort continuousBalancingMode;        
        public ushort aInHighThreshold;
        public ushort aInLowThreshold;
        public ushort sleepActivateTmo;

        public bool KnownMinMax { get; private set; }

        public void SetMinMaxValid()
        {
            this.KnownMinMax = true;
        }

        public void SetMinMaxInvalid()
        {
            this.KnownMinMax = false;
        }

        public void FillData(ushort[] rxBuffer)
        {
            // In any other state the call returns without touching the fields, so they keep their
            // earlier values.
            if(MainWindow.settingsState == MainWindow.SettingsState_e.SettingsInBuffer)
            {
                // Fields are read from indices 0 to 19 in declaration order, so rxBuffer must hold
                // at least 20 registers, and inserting a field shifts every later index.
                int registerCounter = 0;
                this.cellsInSeries = rxBuffer[registerCounter++];
                this.overVoltageDetThreshold = rxBuffer[registerCounter++];
                this.overVoltageRecThreshold = rxBuffer[registerCounter++];
                this.underVoltageDetThreshold = rxBuffer[registerCounter++];
                this.underVoltageRecThreshold = rxBuffer[registerCounter++];
                // Temperature thresholds reinterpret the 16 bits as signed, so 0xFFF6 becomes -10.
                this.cellOverTempDetThreshold = (short) rxBuffer[registerCounter++];
                this.cellOverTempRecThreshold = (short) rxBuffer[registerCounter++];
                this.cellChgUnderTempDetThreshold = (short) rxBuffer[registerCounter++];
                this.cellChgUnderTempRecThreshold = (short)rxBuffer[registerCounter++];
                this.cellDsgUnderTempDetThreshold = (short)rxBuffer[registerCounter++];
                this.cellDsgUnderTempRecThreshold = (short)rxBuffer[registerCounter++];
                this.exceptionsRecoveryTmo = rxBuffer[registerCounter++];
                this.extNtcSensorType = rxBuffer[registerCounter++];
                this.extNtcSensorEnStatus = rxBuffer[registerCounter++];
                this.allowedCellDisbalance = rxBuffer[registerCounter++];
                this.earlyBalancingThreshold = rxBuffer[registerCounter++];
                this.continuousBalancingMode = rxBuffer[registerCounter++];
                this.aInHighThreshold = rxBuffer[registerCounter++];
                this.aInLowThreshold = rxBuffer[registerCounter++];
                this.sleepActivateTmo = rxBuffer[registerCounter++];

                // Advancing the state makes a later call with the same buffer a no-op.
                MainWindow.settingsState = MainWindow.SettingsState_e.SettingsFilledIn;
            }
        }

        /// <summary>
        /// Returns raw minimum allowed registry value
        /// </summary>
        /// <param name="setting">Key value pair to be extracted</param>
        /// <param name="minSettingsValues">Array of raw read minimal values</param>
        /// <returns>Raw allowed min value</returns>
        public uint GetRawAllowedMin(KeyValuePair<string, RegisterQuattro> setting, ref short[] minSettingsValues)
        {
            int reg = 0;
            int qty = 0;
            uint num = 0;

            reg = setting.Value.startRegister;
            qty = setting.Value.registerQuantity;

            // Only one- or two-register settings are handled; any other count returns 0.
            switch (qty)
            {
                case 1:
                    // Going through ushort keeps the raw bits, so -1 becomes 65535 instead of
                    // being sign-extended to 0xFFFFFFFF.
                    num = (ushort)minSettingsValues[reg];
                    break;
                case 2:
                    // The register at reg is the low word: 0x1234 then 0x0001 gives 0x00011234.
                    num = ((uint)((ushort)minSettingsValues[reg])) | ((uint)((ushort)minSettingsValues[reg + 1])) << 16;
                    break;
            }

            return num;
        }

        /// <summary>
        /// Returns raw maximum allowed registry value
        /// </summary>
        /// <param name="setting">Key value pair to be extracted</param>
        /// <param name="maxSettingsValues">Array of raw read maximum values</param>
        /// <returns>Raw allowed maximum value</returns>
        public uint GetRawAllowedMax(KeyValuePair<string, RegisterQuattro> setting, ref short[] maxSettingsValues)
        {
            int reg = 0;
            int qty = 0;
            uint num = 0;

            reg = setting.Value.startRegister;
            qty = setting.Value.registerQuantity;

            switch (qty)
            {
                case 1:
                    // Same result as the single-register minimum: only the low 16 bits survive.
                    num = ((ushort)maxSettingsValues[reg]) & 0xFFFFu;
                    break;
                case 2:
                    // Masking the promoted short drops its sign extension, so -1 at reg and 0 at
                    // reg+1 gives 0x0000FFFF.
                    num = (uint)((maxSettingsValues[reg] & 0xFFFF) | (uint)((ushort)maxSettingsValues[reg + 1]) << 16);
                    break;
            }

            return num;
        }
    }
}
