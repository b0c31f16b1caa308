using System.ServiceProcess;

namespace DocopriAuthService {
    static class CPAAuthMain {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main() {
            ServiceBase[] ServicesToRun;
			ServicesToRun = new ServiceBase[1];

			ServicesToRun [0] = new CPAAuthService ();

            ServiceBase.Run(ServicesToRun);
        }
    }
}
