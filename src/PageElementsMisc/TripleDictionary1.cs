using DrWPF.Windows.Data;
using System.Collections.Generic;

namespace Battery_Insider
{
    internal class TripleDictionary1 : Dictionary<string, RegisterTriple1>
    {
        public void Add(string key, int startReg, int startPos, int numOfBits)
        {
            RegisterTriple1 newReg1;

            newReg1.startRegister = startReg;
            newReg1.bitStartPosition = startPos;
            newReg1.numberOfBits = numOfBits;

            base.Add(key, newReg1);
        }
    }

}
