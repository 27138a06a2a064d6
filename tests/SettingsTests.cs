/*
 * Tests two lookups: SettingsTab reading raw allowed minimum and maximum values from register
 * arrays, and ObservableDisableableDictionary finding a combo box entry by the code the device
 * reports. A one-register setting yields the register's 16 bits unsigned. A two-register setting
 * puts the start register in the low word and the next register in the high word.
 */
using System;
using System.Collections.Generic;
using Battery_Insider;
using CommonZALVATIAStuff;
using Xunit;

namespace TinyAFE_Insider.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Wraps a start register and a register count in the key-value shape that the SettingsTab
        /// methods take.
        /// </summary>
        private static KeyValuePair<string, RegisterQuattro> Setting(int register, int quantity)
        {
            return new KeyValuePair<string, RegisterQuattro>("setting", new RegisterQuattro { startRegister = register, registerQuantity = quantity });
        }

        [Fact]
        public void AllowedLimitsAreReadFromOneOrTwoRegisters()
        {
            var settings = new SettingsTab();
            short[] min = { 4, -20, 0x2345, 0x0001 };
            short[] max = { 16, -1, unchecked((short)0xFFFF), 0x0002 };

            Assert.Equal(4u, settings.GetRawAllowedMin(Setting(0, 1), ref min));
            Assert.Equal(16u, settings.GetRawAllowedMax(Setting(0, 1), ref max));
            // -20 comes back as 0xFFEC, its 16-bit pattern, and is not sign-extended to 32 bits.
            Assert.Equal(0xFFECu, settings.GetRawAllowedMin(Setting(1, 1), ref min));
            Assert.Equal(0xFFFFu, settings.GetRawAllowedMax(Setting(1, 1), ref max));
            Assert.Equal(0x00012345u, settings.GetRawAllowedMin(Setting(2, 2), ref min));
            // The 0xFFFF low word must not sign-extend into the high word, which stays 0x0002.
            Assert.Equal(0x0002FFFFu, settings.GetRawAllowedMax(Setting(2, 2), ref max));
        }

        [Fact]
        public void ComboBoxItemIsFoundByTheCodeTheDeviceReports()
        {
            var items = new ObservableDisableableDictionary
            {
                { "-", new ZalvatiaComboBoxItem(0xFFFF, false) },
                { "Disabled", new ZalvatiaComboBoxItem(0, true) },
                { "Enabled", new ZalvatiaComboBoxItem(1, true) },
            };

            Assert.True(items.ContainsValue(1));
            Assert.Equal("Enabled", items.GetItem(1).Key);
            Assert.False(items.ContainsValue(7));
            // An unknown code makes GetItem throw InvalidOperationException, so ContainsValue is
            // the way to test for a code first.
            Assert.Throws<InvalidOperationException>(() => items.GetItem(7));
        }
    }
}
