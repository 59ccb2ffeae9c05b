/*
 * Decodes a 2047-byte setup table and encodes it again. The result should be the command byte
 * followed by the same bytes, except the three passwords, which are read but written back as zero.
 */
using System.Linq;
using DeviceManager.WPF.Entities.SetupTable;
using DeviceManager.WPF.Methods;
using Xunit;

namespace DeviceManager.Tests
{
    public class SetupTableTests
    {
        [Fact]
        public void TableReadAndBuiltAgainKeepsEveryByteButThePasswordsBehindItsCommandByte()
        {
            // Each byte is i % 250 + 1, so none is zero and zeroed passwords stand out; byte 236
            // holds 237.
            byte[] table = Enumerable.Range(0, 2047).Select(i => (byte)(i % 250 + 1)).ToArray();

            SetupTable setupTable = DeviceMethods.ReadSetupTableFromByte(table);
            byte[] built = DeviceMethods.CreateSetupTableByteArray(setupTable, false);

            Assert.Equal(new byte[] { table[236], table[237], table[238] }, new[] { setupTable.Password1, setupTable.Password2, setupTable.Password3 });
            Assert.Equal(2048, built.Length);
            Assert.Equal(DeviceMethods.WriteSetupTableCommand, built[0]);
            byte[] expected = (byte[])table.Clone();
            expected[236] = expected[237] = expected[238] = 0;
            Assert.Equal(expected, built.Skip(1));
        }
    }
}
