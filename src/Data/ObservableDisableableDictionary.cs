using CommonZALVATIAStuff;
using DrWPF.Windows.Data;

namespace Battery_Insider
{
    public class ObservableDisableableDictionary : ObservableDictionary<string, ZalvatiaComboBoxItem>
    {
    }
}
