/*
 * Makes a round trip through CMachInfo's registry calls on a test key under HKLM: write an int and
 * a string, read them back, probe missing values and keys, then delete. The return codes tell the
 * cases apart: RC_FAILURE for a type mismatch or a second delete, RC_RESOURCE_NOT_FOUND for an
 * absent value or key.
 */
using libTMachInfo;
using Microsoft.Win32;
using Xunit;

namespace PluginLib.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void WritesReadsAndDeletesPluginSettings()
        {
            const string S_KEY = "SOFTWARE\\Solvimex\\TSU\\Plugins\\PluginLibTests";
            string sPath = "HKLM\\" + S_KEY + "\\Settings";
            CMachInfo machInfo = new CMachInfo();

            try
            {
                Assert.Equal(CMachInfo.ReturnCode.RC_SUCCESS, machInfo.WriteRegistry(sPath, "Interval", 42));
                Assert.Equal(CMachInfo.ReturnCode.RC_SUCCESS, machInfo.WriteRegistry(sPath, "Server", "localhost"));

                int nValue;
                string sValue = "";
                Assert.Equal(CMachInfo.ReturnCode.RC_SUCCESS, machInfo.ReadRegistry(out nValue, sPath, "Interval"));
                Assert.Equal(42, nValue);
                Assert.Equal(CMachInfo.ReturnCode.RC_SUCCESS, machInfo.ReadRegistry(ref sValue, sPath, "Server"));
                Assert.Equal("localhost", sValue);
                Assert.Equal(CMachInfo.ReturnCode.RC_FAILURE, machInfo.ReadRegistry(out nValue, sPath, "Server"));

                sValue = "default";
                // A not-found read leaves the ref string at its prior value, so a caller can
                // preset a default.
                Assert.Equal(CMachInfo.ReturnCode.RC_RESOURCE_NOT_FOUND, machInfo.ReadRegistry(ref sValue, sPath, "Missing"));
                Assert.Equal("default", sValue);
                Assert.Equal(CMachInfo.ReturnCode.RC_RESOURCE_NOT_FOUND, machInfo.ReadRegistry(ref sValue, sPath + "\\Missing", "Server"));

                Assert.Equal(CMachInfo.ReturnCode.RC_SUCCESS, machInfo.DeleteRegistry(sPath, "Interval"));
                Assert.Equal(CMachInfo.ReturnCode.RC_FAILURE, machInfo.DeleteRegistry(sPath, "Interval"));
                Assert.Equal(CMachInfo.ReturnCode.RC_RESOURCE_NOT_FOUND, machInfo.ReadRegistry(out nValue, sPath, "Interval"));
            }
            finally
            {
                // Removes the whole test key even when an assert failed; false keeps a missing key
                // from throwing.
                Registry.LocalMachine.DeleteSubKeyTree(S_KEY, false);
            }
        }
    }
}
