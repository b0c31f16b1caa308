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

        private static void setValues(RegistryKey root, string path, params object[] namesAndValues) {
            using (RegistryKey key = root.CreateSubKey(path)) {
                for (int i = 0; i < namesAndValues.Length; i += 2) {
                    key.SetValue((string)namesAndValues[i], namesAndValues[i + 1]);
                }
            }
        }

        [Fact]
        public void AnswersTheUsersPrinterSettings() {
            setValues(Registry.Users, "S-1-5-21-1-2-3-1001" + UserPrinters + "Office" + Settings,
                "UserName", "alice", "PrinterName", "Office Laser", "MsgLevel", 2);

            var reply = PipeClient.Ask("f4cdparegaccess", "S-1-5-21-1-2-3-1001", "Office");

            Assert.Equal(CPAMessages.PA_SUCCESS, reply.ReadUInt32());
            Assert.Equal("alice", reply.ReadText());
            Assert.Equal(0, reply.ReadInt32());
            Assert.Equal("Office Laser", reply.ReadText());
            Assert.Equal(2u, reply.ReadUInt32());
        }

        [Fact]
        public void FallsBackToTheMachinesMsgLevel() {
            Registry.Users.CreateSubKey("S-1-5-21-1-2-3-1002").Close();
            setValues(Registry.LocalMachine, MachinePrinters + "Lobby" + Settings, "MsgLevel", 1);

            var reply = PipeClient.Ask("f4cdparegaccess", "S-1-5-21-1-2-3-1002", "Lobby");

            Assert.Equal(CPAMessages.PA_SUCCESS, reply.ReadUInt32());
            Assert.Equal("", reply.ReadText());
            Assert.Equal(0, reply.ReadInt32());
            Assert.Equal("", reply.ReadText());
            Assert.Equal(1u, reply.ReadUInt32());
        }

        [Fact]
        public void AnswersErrorsForAnUnknownSidAndAMissingValue() {
            Assert.Equal(CPAMessages.PA_COMMONERROR_REBOOT,
                PipeClient.Ask("f4cdparegaccess", "S-1-5-21-1-2-3-1404", "Office").ReadUInt32());

            setValues(Registry.Users, "S-1-5-21-1-2-3-1003" + UserPrinters + "Office" + Settings,
                "UserName", "carol", "MsgLevel", 0);
            Assert.Equal(CPAMessages.PA_COMMONERROR_RESET,
                PipeClient.Ask("f4cdparegaccess", "S-1-5-21-1-2-3-1003", "Office").ReadUInt32());
        }
    }
}
