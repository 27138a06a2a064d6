/*
 * Holds a combo box entry's numeric code and its enabled flag, both set once by the constructor.
 */
namespace CommonZALVATIAStuff
{
    public class ZalvatiaComboBoxItem
    {
        public int ItemCode { get; }
        public bool IsEnabled { get; }

        public ZalvatiaComboBoxItem(int code, bool isEnabled)
        {
            ItemCode = code;
            IsEnabled = isEnabled;
        }
    }
}
