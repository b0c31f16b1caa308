/*
 * Starts a fixed number of threads on one delegate and later stops them by calling a supplied stop
 * method and joining each thread in turn. start fills the thread array, and stop sets the array to
 * null once it finishes or gives up.
 */
using System;
using System.Linq;
using System.Threading;
using System.Diagnostics;

namespace DocopriAuthService {
    class CPAThreadManager {
        private Thread[] m_serverThreads;
        private int m_nNumOfThreads;
        private int m_nThreadStopWaitTime;

        public delegate void StopAllMethod();

        public CPAThreadManager(int numOfThreads, int threadStopWaitTime) {
            m_nNumOfThreads = numOfThreads;
            m_nThreadStopWaitTime = threadStopWaitTime;
            m_serverThreads = new Thread[m_nNumOfThreads];
        }

        public int ThreadStopWaitTime {
            get { return m_nThreadStopWaitTime; }
        }

        public int NumOfThreads {
            get { return m_nNumOfThreads; }
        }

        public void start(ThreadStart method) {
            for(int i = 0; i < m_nNumOfThreads; i ++) {
                m_serverThreads[i] = new Thread(method);
                m_serverThreads[i].Start();
            }
        }

        /// <summary>
        /// Same as the other start, except every thread receives args.
        /// </summary>
        public void start(ParameterizedThreadStart method, object args) {
            for (int i = 0; i < m_nNumOfThreads; i++) {
                m_serverThreads[i] = new Thread(method);
                m_serverThreads[i].Start(args); 
            }
        }

        /// <summary>
        /// Calls stopAll once, then repeatedly sweeps the array, joining each live thread for up to
        /// m_nThreadStopWaitTime ms until all have exited. With 500 ms joins and a thread still
        /// inside a 5000 ms connection wait, that thread can take about ten sweeps to exit.
        /// </summary>
        public void stop(StopAllMethod stopAll) {
            int aliveCount = m_serverThreads.Length;

            // call stopping thread method
            stopAll();

            // aliveCount starts at the array length and drops by one for each thread that has been
            // joined.
            while (aliveCount > 0) {
                for (int i = 0; i < m_nNumOfThreads; i++) {
                    if (m_serverThreads[i] != null) {

                        try {
                            if (m_serverThreads[i].Join(m_nThreadStopWaitTime)) {
                                m_serverThreads[i] = null;
                                aliveCount--; // decrement the thread watch count
                            }
                        }
                        catch (Exception ex) {
                            Debug.Print("\nException stopping thread:" + ex.Message);
                            // If a join throws, the array is dropped and stop returns without
                            // waiting for the remaining threads.
                            m_serverThreads = null;
                            return;
                        }
                    }
                }
            }
            m_serverThreads = null; // clear the thread array
        }
    }
}
