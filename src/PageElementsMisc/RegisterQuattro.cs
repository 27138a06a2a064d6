/*
 * Plain data holder for one register entry, exposed as public fields and filled by
 * QuattroDictionary.Add.
 */
namespace Battery_Insider
{
    //auxiliary class
    public class RegisterQuattro
    {
        public int startRegister;
        public int registerQuantity;
        public int registerFactor;
        public string registerText;
        public byte registerTBTnumberPrecision;
        public ComboBoxState_e registerComboBoxState;
        public ObservableDisableableDictionary comboBoxItems;

        public bool hasIoItem;
    }
}
