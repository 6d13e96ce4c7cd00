/*
 * Exercises RegistryData's write, read, find and delete helpers on HKLM and HKCU under a dedicated
 * test key. Missing values or keys read as "", and the two hives are checked to stay separate. The
 * finally block removes the test tree from both hives whatever the outcome. Writing to HKLM needs
 * administrative rights.
 */
using Evritra.TELREVEX.IA.Pub;
using Microsoft.Win32;
using Xunit;

namespace pub.Tests
{
    public class RegistryDataTests
    {
        private const string strRoot = @"SOFTWARE\pubRegistryDataTests";
        private const string strDir = strRoot + @"\desk";

        [Fact]
        public void RegistryData_writes_reads_finds_and_deletes()
        {
            try
            {
                // The write creates the desk subkey when it does not exist yet.
                RegistryData.WriteRegistryHKLM("strServer", "127.0.0.1", strDir);
                RegistryData.WriteRegistryHKLM("intPort", "14340", strDir);
                RegistryData.WriteRegistryHKCU("strUser", "admin", strDir);
                Assert.Equal("127.0.0.1", RegistryData.GetRegistryDataHKLM("strServer", strDir));
                Assert.Equal("admin", RegistryData.GetRegistryDataHKCU("strUser", strDir));
                // A value written under HKLM is not visible through HKCU.
                Assert.Equal("", RegistryData.GetRegistryDataHKCU("strServer", strDir));
                Assert.Equal("", RegistryData.GetRegistryDataHKLM("strServer", strDir + @"\missing"));
                // Checks for a subkey by name under the given parent path.
                Assert.True(RegistryData.FindRegistryKeyHKLM("desk", strRoot));
                Assert.False(RegistryData.FindRegistryKeyHKLM("other", strRoot));

                // Deleting one value leaves the others, so intPort is still readable.
                RegistryData.DeleteRegistryHKLM("strServer", strDir);
                RegistryData.DeleteRegistryHKCU("strUser", strDir);
                Assert.Equal("", RegistryData.GetRegistryDataHKLM("strServer", strDir));
                Assert.Equal("14340", RegistryData.GetRegistryDataHKLM("intPort", strDir));
                Assert.Equal("", RegistryData.GetRegistryDataHKCU("strUser", strDir));

                RegistryData.WriteRegistryHKLM("strServer", "127.0.0.1", strDir);
                // All values are removed but the key itself stays, so OpenSubKey still returns it.
                RegistryData.DeleteRegistryAllHKLM(strDir);
                Assert.Empty(Registry.LocalMachine.OpenSubKey(strDir).GetValueNames());
            }
            finally
            {
                // With false, a missing tree is not an error.
                Registry.LocalMachine.DeleteSubKeyTree(strRoot, false);
                Registry.CurrentUser.DeleteSubKeyTree(strRoot, false);
            }
        }
    }
}
