/*
 * Adds lookups by each entry's ItemCode to an observable string-keyed dictionary. GetItem returns
 * the first match and, through First, throws when none exists.
 */
using CommonZALVATIAStuff;
using DrWPF.Windows.Data;
using System.Collections.Generic;
using System.Linq;

namespace Battery_Insider
{
    public class ObservableDisableableDictionary : ObservableDictionary<string, ZalvatiaComboBoxItem>
    {
        public bool ContainsValue(ushort code)
        {
            return this.Any(item => item.Value.ItemCode == code);
        }

        public KeyValuePair<string, ZalvatiaComboBoxItem> GetItem(ushort code)
        {
            return this.First(item => item.Value.ItemCode == code);
        }
    }
}
