using System.ServiceProcess;

namespace DocopriAuthService {
    static class CPAAuthMain {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main() {
            // Hands control to the Service Control Manager and returns only when the service ends.
            ServiceBase.Run(new CPAAuthService());
        }
    }
}
