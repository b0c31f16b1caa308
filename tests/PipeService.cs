using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Xunit;

// The tests that open the pipes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DocopriAuthService.Tests {
    // Starts and stops the service as the service manager does, over a folder of the tests' own
    // that holds their registry and directory.
    public class TestService : CPAAuthService {
        public static readonly string Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service-data");

        static TestService() {
            if (Directory.Exists(Folder)) {
                Directory.Delete(Folder, true);
            }
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
        }

        public void StartService() {
            OnStart(new string[0]);
        }

        public void StopService() {
            OnStop();
        }
    }

    // One running service for a collection of tests.
    public class ServiceFixture : IDisposable {
        private readonly TestService m_service = new TestService();

        public ServiceFixture() {
            m_service.StartService();
        }

        public void Dispose() {
            m_service.StopService();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> {
    }

    // A client of the service's pipes: writes the request's strings, then takes the whole reply.
    public static class PipeClient {
        public static BinaryReader Ask(string pipeName, params string[] request) {
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", pipeName)) {
                pipe.Connect(5000);
                BinaryWriter writer = new BinaryWriter(pipe);
                foreach (string part in request) {
                    byte[] bytes = Encoding.Unicode.GetBytes(part);
                    writer.Write(bytes.Length);
                    writer.Write(bytes);
                }
                writer.Flush();
                MemoryStream reply = new MemoryStream();
                pipe.CopyTo(reply);
                reply.Position = 0;
                return new BinaryReader(reply);
            }
        }

        public static string ReadText(this BinaryReader reply) {
            return Encoding.Unicode.GetString(reply.ReadBytes(reply.ReadInt32()));
        }
    }
}
