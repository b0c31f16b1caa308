/*
 * Reads per-user print settings from the registry for a user SID and a printer object name.
 * readregistry clears the state and checks that the SID's key exists under HKEY_USERS. It then
 * reads the user name, printer name and message level from the user's printer key, or only the
 * message level from the machine's printer key when the user key is absent. Results are exposed
 * through the properties, and MsgId holds the status code.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;

namespace DocopriAuthService {
    class CPAReadReg {

        /// <summary>
        /// The message level stays 0 unless a value is read from the registry.
        /// </summary>
        private const uint MsgLevelError = 0;
        private const uint MsgLevelWarning = 1;
        private const uint MsgLevelAll = 2;

        private String m_UserName;
        private String m_PrinterName;
        private UInt32 m_MsgLevel;
        private UInt32 m_MsgId;

        public CPAReadReg() {
            initializeMember();
        }

        public String UserName {
            get { return m_UserName; }

        }

        public String PrinterName {
            get { return m_PrinterName; }
        }

        public UInt32 MsgLevel {
            get { return m_MsgLevel; }
        }

        public UInt32 MsgId {
            get { return m_MsgId; }
        }

        /// <summary>
        /// Runs at the start of each readregistry, so no values from an earlier call remain.
        /// </summary>
        private void initializeMember() {
            m_UserName = "";
            m_PrinterName = "";
            m_MsgLevel = MsgLevelError;
            m_MsgId = 0;
        }

        public Boolean readregistry(String sid, String printerObjName) {

            initializeMember();
            try {

                // Only the existence of the SID's key is checked here; the key is closed straight
                // away.
                using (RegistryKey userKey = Registry.Users.OpenSubKey(sid)) {
                    if (userKey == null) {
                        m_MsgId = CPAMessages.PA_COMMONERROR_REBOOT;
                        return false;
                    }
                }

                // The SID and printer name are concatenated into the path exactly as given.
                using (RegistryKey userRegKey = Registry.Users.OpenSubKey(sid + "\\Software\\Pelvitia\\dcpr\\Printers\\" + printerObjName + "\\PrinterDriverData\\IndividualInfo")) {
                    if (userRegKey == null) {
                        using (RegistryKey defaultRegKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Print\\Printers\\" + printerObjName + "\\PrinterDriverData\\IndividualInfo")) {
                            if (defaultRegKey == null) {
                                // Having no settings in either place still counts as success, with
                                // empty names and the initial message level of 0.
                                m_MsgId = CPAMessages.PA_SUCCESS;
                                return true;
                            }

                            // The machine key supplies only the message level; the user name and
                            // printer name stay empty.
                            return getregvalueHKLM(defaultRegKey);
                        }
                    }

                    return getregvalue(userRegKey);
                }


            }
            catch (Exception ex) {
                // Failures while opening keys end here and are reported with the reboot code.
                Debug.Print(ex.Message);
                m_MsgId = CPAMessages.PA_COMMONERROR_REBOOT;
                return false;
            }
        }

        /// <summary>
        /// Reads three values in order and stops at the first one that is missing or unusable,
        /// leaving the later fields at their reset values. MsgId becomes success only when all
        /// three values are read.
        /// </summary>
        private Boolean getregvalue(RegistryKey regkey) {
            try {
                //user name
                Object rUName = regkey.GetValue("UserName");
                if (rUName == null) {
                    m_MsgId = CPAMessages.PA_COMMONERROR_RESET;
                    return false;
                }
                // A value that is not a string, such as a DWORD, makes the cast throw, and it is
                // reported the same way as a missing value.
                m_UserName = (String)rUName;
            }
            catch (Exception ex) {
                Debug.Print(ex.Message);
                m_MsgId = CPAMessages.PA_COMMONERROR_RESET;
                return false;
            }

            try {
                //printer name
                Object rPName = regkey.GetValue("PrinterName");
                if (rPName == null) {
                    m_MsgId = CPAMessages.PA_COMMONERROR_RESET;
                    return false;
                }
                m_PrinterName = (String)rPName;
            }
            catch (Exception ex) {
                Debug.Print(ex.Message);
                m_MsgId = CPAMessages.PA_COMMONERROR_RESET;
                return false;
            }

            try {
                //Msg Level
                Object rMsgLevel = regkey.GetValue("MsgLevel");
                if (rMsgLevel == null) {
                    m_MsgId = CPAMessages.PA_COMMONERROR_RESET;
                    return false;
                }
                // A DWORD comes back as a signed int, so a stored 0xFFFFFFFF reads as -1.
                // Convert.ToUInt32 then throws OverflowException, which ends with the reset code.
                m_MsgLevel = Convert.ToUInt32(rMsgLevel);
            }
            catch (Exception ex) {
                Debug.Print(ex.Message);
                m_MsgId = CPAMessages.PA_COMMONERROR_RESET;
                return false;
            }

            m_MsgId = CPAMessages.PA_SUCCESS;
            return true;
        }

        /// <summary>
        /// Same handling as the message-level step of getregvalue, with no name values read.
        /// </summary>
        private Boolean getregvalueHKLM(RegistryKey regkey) {

            try {
                //Msg Level
                Object rMsgLevel = regkey.GetValue("MsgLevel");
                if (rMsgLevel == null) {
                    m_MsgId = CPAMessages.PA_COMMONERROR_RESET;
                    return false;
                }
                m_MsgLevel = Convert.ToUInt32(rMsgLevel);
            }
            catch (Exception ex) {
                Debug.Print(ex.Message);
                m_MsgId = CPAMessages.PA_COMMONERROR_RESET;
                return false;
            }

            m_MsgId = CPAMessages.PA_SUCCESS;
            return true;
        }

    }
}
