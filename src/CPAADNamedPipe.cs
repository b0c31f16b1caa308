/*
 * Serves the Active Directory lookup over a message-mode named pipe that several worker threads
 * share. Each thread running run creates one server instance and waits for a client in slices, so
 * the stop flag is checked between them. It then reads three length-prefixed UTF-16 strings
 * (domain, account and attribute name), passes them to CPAADAuth, and writes back a status code,
 * followed by the user id when one was found. The instance is disposed after each client and a new
 * one is created, so a thread serves one client at a time. stop only sets a flag, and each thread
 * notices it at its next wait slice.
 */
using System;
using System.Text;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

// for test
using System.Diagnostics;

namespace DocopriAuthService {
    class CPAADNamedPipe {
        private const string PipeName = "f4cdpaadauth";
        private const int PipeInBuffer = 1024;
        private const int PipeOutBuffer = 1024;
        /// <summary>
        /// Upper bound in bytes on the UTF-16 user id sent back, which is 512 characters.
        /// </summary>
        private const int MaxUserIdBytesLength = 1024;

        /// <summary>
        /// Lengths and codes travel as 4-byte values in the machine's byte order through
        /// BitConverter.
        /// </summary>
        private const int SizeOfInt = 4;
        private const int SizeOfUInt = 4;

        /// <summary>
        /// Set by stop from the service thread and read by every worker thread between connection
        /// wait slices and before each new pipe instance.
        /// </summary>
        private bool m_bStop;
        /// <summary>
        /// Passed as the pipe's maximum instance count; CPAAuthService uses the same value for the
        /// number of threads, so each thread can hold one instance.
        /// </summary>
        private int m_nNumOfThreads;
        /// <summary>
        /// Milliseconds per connection wait slice, and therefore the longest time a waiting thread
        /// can take to see stop.
        /// </summary>
        private int m_nWaitConnectInterval;
        /// <summary>
        /// Milliseconds allowed for each asynchronous read chunk before readWithTimeout throws
        /// TimeoutException.
        /// </summary>
        private int m_nReadTimeOut;
        /// <summary>
        /// Seconds handed to CPAADAuth as its LDAP client timeout.
        /// </summary>
        private int m_nAdClientTimeout;

        public CPAADNamedPipe(int numOfThreads, int waitConnectInterval, int readTimeOut, int adClientTimeout) {
            m_nNumOfThreads = numOfThreads;
            m_nWaitConnectInterval = waitConnectInterval;
            m_nReadTimeOut = readTimeOut;
            m_nAdClientTimeout = adClientTimeout;
            m_bStop = false;
        }

        /// <summary>
        /// Grants read/write access to the LocalService account and full control to the account the
        /// process runs under. run builds this object once and reuses it for every instance it
        /// creates.
        /// </summary>
        private void initializePipeSecurity(PipeSecurity pipeSecurity) {

            // LocalService account rights
            SecurityIdentifier localServiceSID = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);
            PipeAccessRule localServiceRule = new PipeAccessRule(localServiceSID, PipeAccessRights.ReadWrite, AccessControlType.Allow);
            pipeSecurity.AddAccessRule(localServiceRule);

            // The owner of current thread.
            PipeAccessRule localUserRule = new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow);
            pipeSecurity.AddAccessRule(localUserRule);
        }

        public void run() {
            UnicodeEncoding encoding = new UnicodeEncoding();
            PipeSecurity pipeSecurity = new PipeSecurity();
            initializePipeSecurity(pipeSecurity);
            while (!m_bStop) {
                // Each loop iteration makes a fresh server instance. Leaving the using block
                // disposes it and drops the client, whether the block ends by serving a client, by
                // an exception or by the stop break.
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
                        // The callback does nothing. Completion is observed through the wait
                        // handle so the wait can be split into slices that check m_bStop.
                        IAsyncResult waitForConnectionResult = pipeStream.BeginWaitForConnection(
                            ar => {
                                return;
                            }
                           , null);

                        bool success = false;
                        do {
                            // Each wait lasts at most m_nWaitConnectInterval ms before m_bStop is
                            // checked again; with the 5000 ms default, a stopping thread may wait
                            // up to five seconds.
                            success = waitForConnectionResult.AsyncWaitHandle.WaitOne(m_nWaitConnectInterval);
                            if (success) {
                                pipeStream.EndWaitForConnection(waitForConnectionResult);
                                break;
                            }
                        } while (!m_bStop);


                        // On stop, this break leaves the outer while loop and disposes the
                        // instance, which has no client.
                        if (m_bStop)
                            break;

                        // The strings must arrive in this order, each as a 4-byte byte count
                        // followed by that many UTF-16 bytes. An empty string gives a count of
                        // zero, which readWithTimeout rejects, so the request ends in the catch
                        // below and no reply is sent.
                        string strDomainName = readString(pipeStream);
                        string strAccountName = readString(pipeStream);
                        string strIdMapping = readString(pipeStream);

                        CPAADAuth auth = new CPAADAuth(m_nAdClientTimeout);
                        // The boolean result is ignored because MsgId and UserId already carry the
                        // outcome.
                        auth.authenticate(strDomainName, strAccountName, strIdMapping);

                        // write the result
                        byte[] uiUserIdBytes = encoding.GetBytes(auth.UserId);
                        // A failed lookup leaves UserId empty, so only the 4-byte code is sent. A
                        // success whose id is empty or longer than 1024 bytes is reported as an
                        // invalid mapping instead.
                        if (uiUserIdBytes.Length <= 0 || uiUserIdBytes.Length > MaxUserIdBytesLength) {
                            if(auth.MsgId.Equals(CPAMessages.PA_SUCCESS))
                                pipeStream.Write(BitConverter.GetBytes(CPAMessages.PA_AUTHERROR_INVALID_ADIDMAPPING), 0, SizeOfUInt);
                            else
                                pipeStream.Write(BitConverter.GetBytes(auth.MsgId), 0, SizeOfUInt);

                            pipeStream.Flush();
                        }
                        else {
                            // The success reply is the code, a 4-byte byte count and then the
                            // UTF-16 bytes; a user id "abc" gives 4 + 4 + 6 = 14 bytes.
                            pipeStream.Write(BitConverter.GetBytes(auth.MsgId), 0, SizeOfUInt);
                            pipeStream.Flush();

                            byte[] uiUserIdLen = BitConverter.GetBytes(uiUserIdBytes.Length);
                            pipeStream.Write(uiUserIdLen, 0, SizeOfInt);
                            pipeStream.Flush();

                            pipeStream.Write(uiUserIdBytes, 0, uiUserIdBytes.Length);
                            pipeStream.Flush();
                        }

                    }
                    catch (Exception ex) {
                        // Timeouts, bad lengths and client disconnects all end here. The instance
                        // is then disposed and the loop creates the next one.
                        Debug.Print("\nException while processing thread CPAADNamedPipe.run:" + ex.Message);
                    }

                }
            }
        }

        /// <summary>
        /// This only sets the flag; callers must wait for the threads themselves, as
        /// CPAThreadManager.stop does.
        /// </summary>
        public void stop() {
            m_bStop = true;
        }

        /// <summary>
        /// Reads a 4-byte byte count, then exactly that many bytes, and decodes them as UTF-16, so
        /// a count of 10 yields a 5-character string. A negative count fails when the buffer is
        /// allocated, and a zero count fails in readWithTimeout.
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
        /// One read on the pipe can return fewer bytes than requested, so this loops until len
        /// bytes have arrived. Each chunk gets its own m_nReadTimeOut wait, so the whole read can
        /// last longer than one timeout. A zero-byte read means the client closed the pipe and is
        /// treated as bad data.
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
