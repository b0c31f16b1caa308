/*
 * Checks the registry pipe. A request is a SID and a printer name, and the reply is a status, the
 * user name, an Int32, the printer name and a message level. Keys go under the folder that
 * TestService points MONO_REGISTRY_PATH at. That folder is emptied once per run, so each test uses
 * its own SID.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace DocopriAuthService.Tests {
    [Collection("service")]
    public class ReadRegTests {
        private const string UserPrinters = "\\Software\\Pelvitia\\dcpr\\Printers\\";
        private const string MachinePrinters = "SYSTEM\\CurrentControlSet\\Control\\Print\\Printers\\";
        private const string Settings = "\\PrinterDriverData\\IndividualInfo";

        public ReadRegTests(ServiceFixture service) {
        }

        /// <summary>
        /// Takes alternating names and values; an int value is stored as a DWORD.
        /// </summary>
        private static void setValues(RegistryKey root, string path, params object[] namesAndValues) {
            using (RegistryKey key = root.CreateSubKey(path)) {
                for (int i = 0; i < namesAndValues.Length; i += 2) {
                    key.SetValue((string)namesAndValues[i], namesAndValues[i + 1]);
                }
            }
        }

        private static void assertSettings(string sid, string printer, string userName, string printerName, uint msgLevel) {
            var reply = PipeClient.Ask("f4cdparegaccess", sid, printer);

            Assert.Equal(CPAMessages.PA_SUCCESS, reply.ReadUInt32());
            Assert.Equal(userName, reply.ReadText());
            // Expected to be 0 for both settings checked here.
            Assert.Equal(0, reply.ReadInt32());
            Assert.Equal(printerName, reply.ReadText());
            Assert.Equal(msgLevel, reply.ReadUInt32());
        }

        [Fact]
        public void AnswersTheUsersPrinterSettings() {
            setValues(Registry.Users, "S-1-5-21-1-2-3-1001" + UserPrinters + "Office" + Settings,
                "UserName", "alice", "PrinterName", "Office Laser", "MsgLevel", 2);
            assertSettings("S-1-5-21-1-2-3-1001", "Office", "alice", "Office Laser", 2);
        }

        [Fact]
        public void FallsBackToTheMachinesMsgLevel() {
            // The SID's key exists but holds no printer settings, so the level comes from the
            // machine's printer key and both names come back empty.
            Registry.Users.CreateSubKey("S-1-5-21-1-2-3-1002").Close();
            setValues(Registry.LocalMachine, MachinePrinters + "Lobby" + Settings, "MsgLevel", 1);
            assertSettings("S-1-5-21-1-2-3-1002", "Lobby", "", "", 1);
        }

        [Fact]
        public void AnswersErrorsForAnUnknownSidAndAMissingValue() {
            // A SID with no key under Users answers the reboot code.
            Assert.Equal(CPAMessages.PA_COMMONERROR_REBOOT,
                PipeClient.Ask("f4cdparegaccess", "S-1-5-21-1-2-3-1404", "Office").ReadUInt32());

            // PrinterName is left out, which answers the reset code.
            setValues(Registry.Users, "S-1-5-21-1-2-3-1003" + UserPrinters + "Office" + Settings,
                "UserName", "carol", "MsgLevel", 0);
            Assert.Equal(CPAMessages.PA_COMMONERROR_RESET,
                PipeClient.Ask("f4cdparegaccess", "S-1-5-21-1-2-3-1003", "Office").ReadUInt32());
        }
    }
}
