/*
 * Adds an Add overload that builds a RegisterQuattro from its parts and stores it under key. The
 * base Add throws on a duplicate key.
 */
using DrWPF.Windows.Data;
using System.Collections.Generic;

namespace Battery_Insider
{
    internal class QuattroDictionary : Dictionary<string, RegisterQuattro>
    {
        /// <summary>
        /// Omitted arguments default to zero precision, ValueNotSet, no combo items and no IO item.
        /// </summary>
        public void Add(
            string key,
            int startReg,
            int regQuantity,
            int regFactor,
            string text,
            byte textboxNumberPrecision = 0,
            ComboBoxState_e comboBoxState = ComboBoxState_e.ValueNotSet,
            ObservableDisableableDictionary cbItems = null,
            bool hasIoItem = false
            )
        {
            var newReg = new RegisterQuattro
            {
                startRegister = startReg,
                registerQuantity = regQuantity,
                registerFactor = regFactor,
                registerText = text,
                registerTBTnumberPrecision = textboxNumberPrecision,
                registerComboBoxState = comboBoxState,
                comboBoxItems = cbItems,
                hasIoItem = hasIoItem
            };

            base.Add(key, newReg);
        }
    }

}
