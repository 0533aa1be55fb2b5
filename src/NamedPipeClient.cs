/*
 * Wraps one NamedPipeClientStream to a pipe on the local machine, opened for both directions and
 * for asynchronous I/O. The timeout is set first, then Connect runs, then reads and writes.
 * Connect and Write turn any exception into a trace entry and false, while ReadAsync lets its
 * exceptions through.
 */
using System;
using System.IO.Pipes;
using System.Threading.Tasks;
using Lanrora.Logger;

namespace EvriVan
{
    /// <summary>
    /// Client end of the messaging host's named pipe.
    /// </summary>
    public class NamedPipeClient : IDisposable
    {
        private readonly NamedPipeClientStream _pipe;
        private int _connectTimeoutSecs;

        public NamedPipeClient(string pipeName)
        {
            _pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        }

        public void SetConnectTimeOut(int seconds)
        {
            _connectTimeoutSecs = seconds;
        }

        public bool Connect()
        {
            try
            {
                // Seconds become milliseconds: 5 gives 5000. If SetConnectTimeOut never ran, this
                // is 0.
                _pipe.Connect(_connectTimeoutSecs * 1000);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Launch.Error(ex, "NamedPipeClient.Connect");
                return false;
            }
        }

        /// <summary>
        /// Fills the buffer; returns the number of bytes read, which is 0 when the pipe closed
        /// before any byte came.
        /// </summary>
        public async Task<int> ReadAsync(byte[] buffer)
        {
            int total = 0;
            // Loops because one read can return fewer bytes than asked: a 4-byte buffer filled
            // with 3 bytes, then 0, returns 3, so a result below buffer.Length means the pipe
            // closed early.
            while (total < buffer.Length)
            {
                int read = await _pipe.ReadAsync(buffer, total, buffer.Length - total);
                if (read == 0)
                {
                    break;
                }
                total += read;
            }
            return total;
        }

        public bool Write(byte[] data)
        {
            try
            {
                _pipe.Write(data, 0, data.Length);
                // Flushes each message before reporting success.
                _pipe.Flush();
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Launch.Error(ex, "NamedPipeClient.Write");
                return false;
            }
        }

        public void Dispose()
        {
            _pipe.Dispose();
        }
    }
}
