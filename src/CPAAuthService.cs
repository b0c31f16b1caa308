/*
 * Windows service that, on start, launches two pools of worker threads: one serves the Active
 * Directory lookup pipe and the other serves the registry lookup pipe. Settings come from the
 * process command line when exactly five values follow the executable name; otherwise the defaults
 * are used. On stop, each pool's stop flag is set and that pool's threads are joined.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Diagnostics;

namespace DocopriAuthService {
    public class CPAAuthService : ServiceBase {
        /// <summary>
        /// This is the thread count per pool. The pipe timings below are in milliseconds, and the
        /// AD client timeout is in seconds.
        /// </summary>
        private const int DefaultNumOfThreads = 10;
        private const int DefaultThreadStopWaitTime = 500;
        private const int DefaultWaitConnectInterval = 5000;
        private const int DefaultReadTimeout = 5000;
        private const int DefaultAdClientTimeout = 30;

        private CPAThreadManager m_adThreadManager;
        private CPAThreadManager m_regThreadManager;

        private CPAADNamedPipe m_adNamedPipe;
        private CPARegNamedPipe m_regNamedPipe;

        private System.ComponentModel.IContainer components = null;

        public CPAAuthService() {
            InitializeComponent();
        }

        protected override void OnStart(string[] args) {

            int numOfThreads = DefaultNumOfThreads;     // the number of server thread instance
            int threadStopWaitTime = DefaultThreadStopWaitTime;
            int waitconnectinterval = DefaultWaitConnectInterval;
            int readTimeOut = DefaultReadTimeout;  // read timeout for pipe 
            int adClientTimeOut = DefaultAdClientTimeout;   // AD access timeout 

            try {
                // GetCommandLineArgs puts the executable path at index 0, so a length of 6 means
                // five values. The args parameter of OnStart is not read.
                string[] commandLineArgs = Environment.GetCommandLineArgs();

                if (commandLineArgs.Length == 6) {
                    numOfThreads = Int32.Parse(commandLineArgs[1]);
                    threadStopWaitTime = Int32.Parse(commandLineArgs[2]);
                    waitconnectinterval = Int32.Parse(commandLineArgs[3]);
                    readTimeOut = Int32.Parse(commandLineArgs[4]);
                    adClientTimeOut = Int32.Parse(commandLineArgs[5]);
                }
            }
            catch (Exception ex) {
                // If any value fails to parse, every setting returns to its default, including
                // values already parsed; for example, a bad third value also discards the first
                // two.
                Debug.Print("\nException getting thread registration:" + ex.Message +
                             "\nThread defaults will be used.");
                numOfThreads = DefaultNumOfThreads;
                threadStopWaitTime = DefaultThreadStopWaitTime;
                adClientTimeOut = DefaultAdClientTimeout;
                waitconnectinterval = DefaultWaitConnectInterval;
                readTimeOut = DefaultReadTimeout;
            }

            // Both pools use the same thread count, which is also each pipe's instance limit.
            m_adThreadManager = new CPAThreadManager(numOfThreads, threadStopWaitTime);
            m_adNamedPipe = new CPAADNamedPipe(numOfThreads, waitconnectinterval, readTimeOut, adClientTimeOut);
            // numOfThreads threads all run the same loop on this one pipe object and share its
            // stop flag.
            m_adThreadManager.start(m_adNamedPipe.run);

            m_regThreadManager = new CPAThreadManager(numOfThreads, threadStopWaitTime);
            m_regNamedPipe = new CPARegNamedPipe(numOfThreads, waitconnectinterval, readTimeOut);
            m_regThreadManager.start(m_regNamedPipe.run);
        }

        protected override void OnStop() {
            try {
                // The AD pool is stopped and fully joined before the registry pool is signalled.
                m_adThreadManager.stop(m_adNamedPipe.stop);
                m_regThreadManager.stop(m_regNamedPipe.stop);
            }
            catch (Exception ex) {
                Debug.Print("\nException while stopping the service." + ex.Message);
            }
            return;
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The service name set here matches the name the installer registers.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Print Anywhere Authenticator";
        }


    }
}
