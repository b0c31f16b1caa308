/*
 * Runs a service of its own through a full start and stop. It checks that both pipes answer while
 * the service runs and that neither accepts a client afterwards.
 */
using System;
using System.IO.Pipes;
using System.Threading.Tasks;
using Xunit;

namespace DocopriAuthService.Tests {
    public class ServiceTests {
        [Fact]
        public async Task ServesBothPipesUntilStopped() {
            TestService service = new TestService();
            service.StartService();

            Assert.Equal(CPAMessages.PA_COMMONERROR_REBOOT,
                PipeClient.Ask("f4cdparegaccess", "S-1-5-21-0-0-0-404", "printer").ReadUInt32());
            // Only a failure code is required, because no directory the tests write holds
            // example.local.
            Assert.NotEqual(0u, PipeClient.Ask("f4cdpaadauth", "example.local", "alice", "mail").ReadUInt32());

            // OnStop returns once every server thread has ended; then no client gets through.
            Task stopping = Task.Run(() => service.StopService());
            // If stopping hangs, WhenAny returns the 60-second delay and the assertion fails.
            Assert.Same(stopping, await Task.WhenAny(stopping, Task.Delay(TimeSpan.FromSeconds(60))));
            foreach (string pipeName in new[] { "f4cdparegaccess", "f4cdpaadauth" }) {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", pipeName)) {
                    Assert.Throws<TimeoutException>(() => client.Connect(500));
                }
            }
        }
    }
}
