namespace Battery_Insider
{
    public class LiveDataTab
    {
        public ushort[] cellVoltages = { 1000, 1000, 1000, 1000, 1000, 1000, 1000, 1000, 1000, 1000, 1000, 1000, 1000, 1000, 1000, 1000 };
        public short[] cellTemp = new short[2];
        public short bmsTemp;
        public ushort minCellVoltage;
        public ushort maxCellVoltage;
        public uint moduleVoltage;
        public byte moduleState;
        public byte ioState;
        public ushort exceptionsState;
        public ushort balancingBits;
        public ushort balancingDuration;
        public ushort minBatCellVoltage;
        public ushort maxBatCellVoltage;
        public static bool cellViewMinMaxKnown;
        public static bool dataValid = false;

        /// <summary>
        /// Updates member variables from raw data contained in rxBuffer
        /// </summary>
        /// <param name="rxBuffer">Raw data starting at first cell voltage with the following order
        /// 0-15: Cell voltages (mV)
        /// 16-17: Cell temperatures (deg C * 100)
        /// 18: BMS temperature (deg C * 100)
        /// 19: Min cell voltage (mV)
        /// 20: Max cell voltage (mV)
        /// 21-22: Module voltage (mV)
        /// 23: Module state
        /// 24: IO state
        /// 25: Exceptions state
        /// 26: Balancing bits
        /// 27: Balancing duration
        /// 28: Min bat cell voltage (mV)
        /// 29: Max bat cell voltage (mV)</param>
        public void FillData(ushort[] rxBuffer, bool dataValidFlag)
        {
            int i = 0;

            //Fill cell voltage values
            for (i = 0; i < cellVoltages.Length; i++)
            {
                cellVoltages[i] = rxBuffer[i];
            }

            //Fill Cell temp values
            for (int j = 0; i < 18; j++)
            {
                cellTemp[j] = (short)rxBuffer[i];
                i++;
            }
            //Fill BMS temp
            bmsTemp = (short)rxBuffer[i];
            i++;
            //Fill min/max cell voltage values
            minCellVoltage = rxBuffer[i];
            i++;
            maxCellVoltage = rxBuffer[i];
            i++;
            //Fill module voltage
            moduleVoltage = rxBuffer[i] | ((uint)rxBuffer[i + 1] << 16);
            i += 2;
            //Fill module state and IO state
            moduleState = (byte)(rxBuffer[i] & 0xFF);
            ioState = (byte)((rxBuffer[i] >> 8) & 0xFF);
            i++;
            //Fill exception state
            exceptionsState = rxBuffer[i];
            i++;
            //FIll balancing bits
            balancingBits = rxBuffer[i];
            i++;
            //Fill balancing duration
            balancingDuration = rxBuffer[i];
            i++;
            //Fill min/max bat cell voltage values
            minBatCellVoltage = rxBuffer[i];
            i++;
            maxBatCellVoltage = rxBuffer[i];
            i++;
            //Save valid flag 
            dataValid = dataValidFlag;

            return;
        }
    }
}
