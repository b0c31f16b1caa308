/*
 * Serves the registry settings lookup over a message-mode named pipe shared by several worker
 * threads. Each thread running run creates a server instance and waits for a client in slices, so
 * the stop flag is checked between them. It then reads two length-prefixed UTF-16 strings (user
 * SID and printer object name), passes them to CPAReadReg, and writes a status code; on success,
 * the code is followed by the names and the message level. The instance is disposed after each
 * client and a fresh one is created. stop only sets the flag that every thread checks.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

// for test
using System.Diagnostics;

namespace DocopriAuthService {
    class CPARegNamedPipe {
        private const string PipeName = "f4cdparegaccess";
        /// <summary>
        /// Also serves as the upper bound in bytes for each name sent back.
        /// </summary>
        private const int PipeInBuffer = 1024;
        private const int PipeOutBuffer = 1024;
        private const int SizeOfInt = 4;
        private const int SizeOfUInt = 4;

        /// <summary>
        /// Set by stop from the service thread and read by every worker thread between connection
        /// wait slices and before each new pipe instance.
        /// </summary>
        private bool m_bStop;
        /// <summary>
        /// Passed as the pipe's maximum instance count, which CPAAuthService also uses as the
        /// number of threads.
        /// </summary>
        private int m_nNumOfThreads;

        /// <summary>
        /// Milliseconds per connection wait slice, and therefore the longest delay before a waiting
        /// thread sees stop.
        /// </summary>
        private int m_nWaitConnectInterval;
        /// <summary>
        /// Milliseconds allowed for each read chunk before readWithTimeout throws TimeoutException.
        /// </summary>
        private int m_nReadTimeOut;

        public CPARegNamedPipe(int numOfThreads, int waitConnectInterval, int readTimeOut) {
            m_nNumOfThreads = numOfThreads;
            m_nWaitConnectInterval = waitConnectInterval;
            m_nReadTimeOut = readTimeOut;
            m_bStop = false;
        }

        /// <summary>
        /// Grants read/write access to LocalService and full control to the process account. run
        /// reuses this object for every instance it creates.
        /// </summary>
        private void initializePipeSecurity(PipeSecurity pipeSecurity) {

            // LocalService account rights
            SecurityIdentifier localServiceSID = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);
            PipeAccessRule localServiceRule = new PipeAccessRule(localServiceSID, PipeAccessRights.ReadWrite, AccessControlType.Allow);
            pipeSecurity.AddAccessRule(localServiceRule);

            // the owner of current thread.
            PipeAccessRule localUserRule = new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow);
            pipeSecurity.AddAccessRule(localUserRule);
        }

        public void run() {
            UnicodeEncoding encoding = new UnicodeEncoding();
            PipeSecurity pipeSecurity = new PipeSecurity();
            initializePipeSecurity(pipeSecurity);
            while (!m_bStop) {
                // A fresh instance is created per client and disposed when the using block is left
                // for any reason.
                using (NamedPipeServerStream pipeStream = new NamedPipeServerStream(
                                                PipeName,
                    /* pipeDirection  */            PipeDirection.InOut,
                    /* maxNumberOfServerInstances */ m_nNumOfThreads,
                    /* TransmissionMode - Should always be PipeTransmissionMode.Message  */ PipeTransmissionMode.Message,
                    /* pipeOptions  */ PipeOptions.WriteThrough | PipeOptions.Asynchronous,
                    /* inBufferSize  */PipeInBuffer,
                    /* outBufferSize  */PipeOutBuffer,
                                                pipeSecurity,
                                                HandleInheritability.Inheritable)) {
                    try {
                        // The empty callback lets completion be observed through the wait handle,
                        // so the wait can be split into slices.
                        IAsyncResult waitForConnectionResult = pipeStream.BeginWaitForConnection(
                            ar => {
                                return;
                            }
                           , null);
                        bool success = false;
                        do {
                            // The wait gives up after m_nWaitConnectInterval ms so that m_bStop is
                            // rechecked.
                            success = waitForConnectionResult.AsyncWaitHandle.WaitOne(m_nWaitConnectInterval);
                            if (success) {
                                pipeStream.EndWaitForConnection(waitForConnectionResult);
                                break;
                            }
                        } while (!m_bStop);
                        // On stop, the break leaves the outer loop and disposes the instance,
                        // which has no client.
                        if (m_bStop)
                            break;

                        // The SID comes first, then the printer object name, each as a 4-byte byte
                        // count plus UTF-16 bytes. A zero count ends the request in the catch
                        // below and no reply is sent.
                        string strSid = readString(pipeStream);
                        string strObjName = readString(pipeStream);

                        // get information from the registry
                        CPAReadReg readReg = new CPAReadReg();
                        // The outcome is read from the MsgId, UserName, PrinterName and MsgLevel
                        // properties rather than from the return value.
                        readReg.readregistry(strSid, strObjName);

                        // write the result
                        if (readReg.MsgId.Equals(CPAMessages.PA_SUCCESS)) {
                            byte[] uName = encoding.GetBytes(readReg.UserName);
                            byte[] uPrinterName = encoding.GetBytes(readReg.PrinterName);

                            // A name longer than 1024 bytes (512 UTF-16 characters) turns the
                            // reply into the reset code alone.
                            if (uName.Length < 0 || uName.Length > PipeInBuffer
                                || uPrinterName.Length < 0 || uPrinterName.Length > PipeInBuffer) {
                                pipeStream.Write(BitConverter.GetBytes(CPAMessages.PA_COMMONERROR_RESET), 0, SizeOfUInt);
                                pipeStream.Flush();
                            }
                            else {

                                // The success reply is laid out as code, name byte count, name
                                // bytes, a 4-byte zero, printer byte count, printer bytes and
                                // message level. For a user name "ab" and an empty printer name,
                                // that is 4 + 4 + 4 + 4 + 4 + 0 + 4 = 24 bytes.
                                pipeStream.Write(BitConverter.GetBytes(readReg.MsgId), 0, SizeOfUInt);
                                pipeStream.Flush();

                                byte[] uiUserNameLen = BitConverter.GetBytes(uName.Length);
                                pipeStream.Write(uiUserNameLen, 0, SizeOfInt);
                                pipeStream.Flush();

                                // An empty name sends a zero count and no data bytes.
                                if (uName.Length != 0) {
                                    pipeStream.Write(uName, 0, uName.Length);
                                    pipeStream.Flush();
                                }

                                // This zero is written after the name whether or not the name is
                                // empty, so a client reads it before the printer count.
                                pipeStream.Write(BitConverter.GetBytes(0), 0, SizeOfInt);
                                pipeStream.Flush();

                                byte[] uiPrinterNameLen = BitConverter.GetBytes(uPrinterName.Length);
                                pipeStream.Write(uiPrinterNameLen, 0, SizeOfInt);
                                pipeStream.Flush();

                                if (uPrinterName.Length != 0) {
                                    pipeStream.Write(uPrinterName, 0, uPrinterName.Length);
                                    pipeStream.Flush();
                                }

                                // This is the level read from the registry, or 0 when no settings
                                // key exists.
                                pipeStream.Write(BitConverter.GetBytes(readReg.MsgLevel), 0, SizeOfUInt);
                                pipeStream.Flush();
                            }
                        }
                        else {
                            // A failure reply is the 4-byte code alone.
                            pipeStream.Write(BitConverter.GetBytes(readReg.MsgId), 0, SizeOfUInt);
                            pipeStream.Flush();
                        }

                    }
                    catch (Exception ex) {
                        // Timeouts, bad lengths and disconnects end here; the loop then creates
                        // the next instance.
                        Debug.Print("\nException while processing thread CPARegNamedPipe.run:" + ex.Message);
                    }

                }
            }
        }

        /// <summary>
        /// This only sets the flag; CPAThreadManager.stop waits for the threads to exit.
        /// </summary>
        public void stop() {
            m_bStop = true;
        }

        /// <summary>
        /// Reads a 4-byte byte count and then that many bytes, decoded as UTF-16, so a count of 10
        /// yields 5 characters. A negative count fails when the buffer is allocated.
        /// </summary>
        private string readString(Stream pipeStream) {
            UnicodeEncoding encoding = new UnicodeEncoding();
            byte[] uiMsgLen = new byte[SizeOfInt];
            readWithTimeout(pipeStream, uiMsgLen, SizeOfInt);

            int len = BitConverter.ToInt32(uiMsgLen, 0);

            byte[] buf = new byte[len];
            readWithTimeout(pipeStream, buf, len);
            return encoding.GetString(buf);
        }

        /// <summary>
        /// Loops because one pipe read can return fewer bytes than requested. Each chunk gets its
        /// own m_nReadTimeOut wait, and a zero-byte read, meaning the client closed the pipe,
        /// throws InvalidDataException.
        /// </summary>
        private int readWithTimeout(Stream pipeStream, byte[] inBuf, int len) {
            if (len <= 0) {
                throw new ArgumentException();
            }

            int totalRead = 0;
            int read = 0;
            while (totalRead < len) {

                // start async read
                IAsyncResult ar = pipeStream.BeginRead(inBuf, totalRead,
                       len - totalRead,
                       ar1 => {
                           // wake up when the completion routine of IASyncResult is called.
                           return;
                       }
                   , null);

                // Wait until the completion routine is called or a time-out occurs.
                bool success = ar.AsyncWaitHandle.WaitOne(m_nReadTimeOut);

                if (!success) {
                    throw new TimeoutException();
                }

                // End
                read = pipeStream.EndRead(ar);
                if (read == 0) {
                    throw new InvalidDataException();
                }
                totalRead += read;
            }
            return totalRead;
        }


    }
}
