/*
 * Writes the given text as a line to the debug output through System.Diagnostics.Debug.
 */
namespace CommonZALVATIAStuff
{
    public static class CommonFunctions
    {
        public static void DebugPrint(string text)
        {
            System.Diagnostics.Debug.WriteLine(text);
        }
    }
}
