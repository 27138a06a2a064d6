/*
 * A string-keyed dictionary of RegisterTriple values, with an overload that builds each triple
 * from a start register, a bit start position and a bit count.
 */
using DrWPF.Windows.Data;
using System.Collections.Generic;

namespace Battery_Insider
{
    internal class TripleDictionary : Dictionary<string, RegisterTriple>
    {
        public void Add(string key, int startReg, int startPos, int numOfBits)
        {
            // The fields are assigned one by one without new, which the language allows only for a
            // struct.
            RegisterTriple newReg;

            newReg.startRegister = startReg;
            newReg.bitStartPosition = startPos;
            newReg.numberOfBits = numOfBits;

            base.Add(key, newReg);
        }
    }

}
