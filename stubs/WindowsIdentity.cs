// Stand-in for System.Security.Principal.WindowsIdentity, compiled into the service only where the build is not on
// Windows, where Mono's WindowsIdentity.User is not implemented. It gives the current Unix account a SID of its own,
// S-1-22-1-<uid>, computed from the process's real user id.
using System.Runtime.InteropServices;

namespace System.Security.Principal {
    internal sealed class WindowsIdentity {
        private readonly SecurityIdentifier m_user;

        private WindowsIdentity(SecurityIdentifier user) {
            m_user = user;
        }

        public SecurityIdentifier User {
            get { return m_user; }
        }

        public static WindowsIdentity GetCurrent() {
            return new WindowsIdentity(new SecurityIdentifier("S-1-22-1-" + getuid()));
        }

        [DllImport("libc")]
        private static extern uint getuid();
    }
}
