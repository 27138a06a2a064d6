using System;

namespace Battery_Insider
{
    /// <summary>
    /// Status holds only OK, which is 0.
    /// </summary>
    public enum Status : byte
    {
        OK = 0,
    }

    public enum ResetType : byte
    {
        RESTART_BMS = 0x0,
    }

    /// <summary>
    /// Settings are read as four sets: allowed minimum, allowed maximum, default and current
    /// values.
    /// </summary>
    public enum SettingsType : UInt16
    {
        MIN_VALUES = 0x0,
        MAX_VALUES = 0x1,
        DEFAULT_VALUES = 0x2,
        CURRENT_VALUES = 0x3,
    };

    enum TabMainTabName
    {
        LIVEDATA = 0,
        SETTINGS,
    };

    public enum ComboBoxState_e
    {
        ValueNotSet = 0,        // ValueNotSet    - value is not set (is (-1)) - so we know that there is no value that we need to write to BMS.
        ValueSetByBMS,          // ValueSetByBMS  - value is set by BMS - so we know this is present on every combobox.
        ValueIsBeingEdited,     // ValueIsBeingEdited   - value is being edited (comboBox has .DroppedDown set to true (meaning that so that while updating from BMS, this has priority - means that we can't update this from BMS
        ValueSetByUser,         // ValueSetByUser       - Value was set by user via GUI (user made selection in combobox)
        ValueSetByFileLoad,     // ValueSetByFileLoad   - Value was set by file ("loaded" from file)
    };

    /// <summary>
    /// Locates a bit field of numberOfBits bits starting at bitStartPosition in register
    /// startRegister. Being a struct, it is copied on every assignment and lookup.
    /// </summary>
    public struct RegisterTriple
    {
        public int startRegister;
        public int bitStartPosition;
        public int numberOfBits;
    }
}
