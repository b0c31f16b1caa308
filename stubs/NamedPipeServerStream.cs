// Stand-in for System.IO.Pipes.NamedPipeServerStream, compiled into the service only where the build is not on
// Windows. Mono's own NamedPipeServerStream has no PipeTransmissionMode.Message here; this type takes the place of
// the framework's, takes the same arguments and hands on to Mono's named pipe of the same name in
// PipeTransmissionMode.Byte (the pipes' length-prefixed format needs no message boundaries). The PipeSecurity and
// the handle inheritability are taken and not applied: there are no Windows ACLs here.
extern alias SystemCore;

namespace System.IO.Pipes {
    internal sealed class NamedPipeServerStream : IDisposable {
        private readonly SystemCore::System.IO.Pipes.NamedPipeServerStream m_pipe;

        public NamedPipeServerStream(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
                                     PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize,
                                     int outBufferSize, PipeSecurity pipeSecurity, HandleInheritability inheritability) {
            m_pipe = new SystemCore::System.IO.Pipes.NamedPipeServerStream(pipeName, direction,
                maxNumberOfServerInstances, PipeTransmissionMode.Byte, options, inBufferSize, outBufferSize);
        }

        // The pipe classes read through a Stream.
        public static implicit operator Stream(NamedPipeServerStream stream) {
            return stream.m_pipe;
        }

        public IAsyncResult BeginWaitForConnection(AsyncCallback callback, object state) {
            return m_pipe.BeginWaitForConnection(callback, state);
        }

        public void EndWaitForConnection(IAsyncResult asyncResult) {
            m_pipe.EndWaitForConnection(asyncResult);
        }

        public IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state) {
            return m_pipe.BeginRead(buffer, offset, count, callback, state);
        }

        public int EndRead(IAsyncResult asyncResult) {
            return m_pipe.EndRead(asyncResult);
        }

        public void Write(byte[] buffer, int offset, int count) {
            m_pipe.Write(buffer, offset, count);
        }

        public void Flush() {
            m_pipe.Flush();
        }

        public void Dispose() {
            m_pipe.Dispose();
        }
    }
}
