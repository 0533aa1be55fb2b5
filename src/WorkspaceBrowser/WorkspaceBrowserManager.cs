using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Lanrora.Logger;
using Newtonsoft.Json;

namespace EvriVan.WorkspaceBrowser
{
    /***************************************************************************
    Loads browser configuration and establishes connection / communications
    with native FTA messaging host.
    ***************************************************************************/
    class WorkspaceBrowserManager
    {
        /// <summary>
        /// Must match the pipe name the messaging host creates; the client cannot connect to any
        /// other.
        /// </summary>
        private const string MessagingHostPipeName = "Galretia-NMH-77D05AFD-4E48-4B77-A681-861374026AC9";

        private NamedPipeClient _pipeClient;
        private bool _initialized;
        private bool _browserRunning;

        // The number of seconds a named pipe
        // client should wait when connecting to the pipe.
        private const int ConnectionTimeoutSecs = 60;

        // Largest message the browser's native messaging protocol
        // allows to be sent to a messaging host (64 MiB).
        private const int MaxMessageLengthBytes = 64 * 1024 * 1024;

        /// <summary>
        /// Guards the config load, initialization state, pipe disposal and writes, which are
        /// touched from both the caller's thread and the reader task.
        /// </summary>
        private object _browserLock = new object();
        private BrowserConfig _browserConfig = new BrowserConfig();
        private bool _browserConfigLoaded = false;

        IBrowserMessageHandler _browserMessageHandler = null;
        int _processId = 0;

        /// <summary>
        /// Read without the lock, so a caller may see a value that changes right after.
        /// </summary>
        public bool BrowserRunning() => _browserRunning;

        public int ProcessId() => _processId;

        public WorkspaceBrowserManager(IBrowserMessageHandler messageHandler)
        {
            _browserMessageHandler = messageHandler;
        }

        /// <summary>
        /// Determine if a browser is configured and installed.
        /// </summary>
        /// <returns>True, if the browser is registered and installed. Otherwise, false</returns>
        public bool BrowserInstalled()
        {
            lock (_browserLock)
            {
                // Load the browser configuration if we haven't done so
                if (_browserConfigLoaded == false)
                {
                    // Loaded at most once per manager; a later configuration change is not picked
                    // up.
                    _browserConfig.Load();
                    _browserConfigLoaded = true;
                }
            }

            // Return if the selected browser is enabled.
            return _browserConfig.IsBrowserEnabled();
        }

        private void StartBrowser()
        {
            using Process browserProc = Process.Start(new ProcessStartInfo(_browserConfig.BrowserExePath,
                                _browserConfig.BrowserCmdLineArgs));
            // Recorded before the pipe connects, so ProcessId is set even if the connection then
            // fails.
            _processId = browserProc.Id;
            _browserRunning = true;
        }

        /// <summary>
        /// Establishes connections with the native messaging host.
        /// </summary>
        /// <returns>True, if a connection is established with the messaging host. Otherwise false</returns>
        /// <remarks>This method should be call before creating (or opening) a
        /// resource Receiver.</remarks>
        public bool Initialize()
        {
            lock (_browserLock)
            {
                // BrowserInstalled takes the same lock again; this works because Monitor locks are
                // reentrant on one thread.
                if (_initialized == false && BrowserInstalled())
                {
                    _pipeClient = new NamedPipeClient(MessagingHostPipeName);
                    if (InitializeNativeMessagingHost())
                    {
                        _initialized = true;
                    }
                    else
                    {
                        // A failed connect disposes the pipe so the next Initialize call builds a
                        // fresh client.
                        _pipeClient.Dispose();
                        _pipeClient = null;
                    }
                }
            }
            return _initialized;
        }

        /// <summary>
        /// Starts the browser and then connects with the native messaging
        /// host.
        /// </summary>
        /// <returns>True, if a connection is established with the messaging
        /// host. Otherwise false</returns>
        private bool InitializeNativeMessagingHost()
        {
            bool isConnected = false;

            // If the browser is already marked running, nothing is started or connected and false
            // is returned.
            if (!_browserRunning)
            {
                StartBrowser();
                // Must be set before Connect, which waits up to 60 seconds for the host started by
                // the browser.
                _pipeClient.SetConnectTimeOut(ConnectionTimeoutSecs);

                // Once the chrome browser is started
                // we need to connect with the native messaging host.
                // the browser starts the native messaging host using the path
                // specified in the native messaging host manifest.
                // (C:\Program Files (x86)\Citrix\ICA Client\redirector.json)
                if (_pipeClient.Connect())
                {
                    isConnected = true;
                    // after initialize is successful, you need
                    // to start the message read loop asynchronously
                    // we need to read messages from the chrome browser
                    // at any point in time.
                    InitMessageReaderLoop();
                }
                else
                {
                    _browserRunning = false;
                }
            }
            return isConnected;
        }

        /// <summary>
        /// Start the message reader loop as an asynchronous task.
        /// </summary>
        private void InitMessageReaderLoop()
        {
            // Not awaited, so exceptions end up in ReadMessageAsync's own catch and the caller
            // returns at once.
            Task.Run(() =>
            {
                return ReadMessageAsync();
            });
        }

        async Task ReadMessageAsync()
        {
            try
            {
                // The loop ends only through OnBrowserClosed clearing this flag; each failure path
                // calls it and then re-checks the condition.
                while (_browserRunning)
                {
                    // first read the length (4 bytes) of the message to be read
                    int lenInBytes = 4;
                    byte[] messagePrefixLength = new byte[lenInBytes];

                    // Zero bytes read means the pipe closed, i.e. the browser or host went away.
                    if (await _pipeClient.ReadAsync(messagePrefixLength) == 0)
                    {
                        // if we can't read we may have exited
                        OnBrowserClosed();
                        continue;
                    }

                    // The prefix is read in machine byte order, little endian on Windows; e.g.
                    // bytes 10 00 00 00 give 16.
                    int msgLength = BitConverter.ToInt32(messagePrefixLength, 0);
                    // A negative or over-64 MiB length cannot be trusted, and the remaining bytes
                    // can no longer be split into messages.
                    if (msgLength < 0 || msgLength > MaxMessageLengthBytes)
                    {
                        // the stream can no longer be framed, so close the channel
                        Tracer.Launch.Error("ReadMessageAsync. Invalid message length {0}", msgLength);
                        OnBrowserClosed();
                        continue;
                    }
                    // read the message now dynamically based on the length we read
                    byte[] message = new byte[msgLength];
                    if (await _pipeClient.ReadAsync(message) == 0)
                    {
                        // if we can't read we may have exited
                        OnBrowserClosed();
                        continue;
                    }
                    // Handled on the reader task itself, so a slow handler delays reading the next
                    // message.
                    OnMessageReceived(message);
                }
            }
            catch(Exception ex)
            {
                Tracer.Launch.Error(ex, "exception caught in ReadMessageAsync");
                OnBrowserClosed();
            }
        }

        private void OnMessageReceived(byte[] messageInBytes)
        {
            string messageText = Encoding.UTF8.GetString(messageInBytes);
            Tracer.Launch.Trace("Message Received from browser {0}", messageText);

            // First pass reads only the common fields to get Id; the second pass below reads the
            // full subtype.
            BrowserMessage baseMessage = JsonConvert.DeserializeObject<BrowserMessage>(messageText);
            BrowserMessageId id = baseMessage.Id;

            switch (id)
            {
                case BrowserMessageId.GetNGSCookie:
                    GetNGSCookieMessage getNGSCookie =
                           JsonConvert.DeserializeObject<GetNGSCookieMessage>(messageText);
                    _browserMessageHandler.ProcessCookieRequest(getNGSCookie);

                    break;
                // Launch, Exit and the other ids are not expected from the browser here and are
                // only logged.
                default:
                    {
                        Tracer.Launch.Error("OnMessageReceived. Received unknown message ID {0}", baseMessage.Id);
                        break;
                    }
            }
        }

        private void OnBrowserClosed()
        {
            Tracer.Launch.Trace("OnBrowserClosed. Communication channel is closed");
            // Taking the lock keeps a concurrent SendMesage from writing to a pipe being disposed.
            lock (_browserLock)
            {
                _browserRunning = false;
                if (_pipeClient != null)
                {
                    _pipeClient.Dispose();
                    _pipeClient = null;
                }
                // Clearing this lets a later Initialize start the browser and connect again.
                _initialized = false;
            }
        }

        /// <summary>
        /// Send a message to the chrome browser through the native messaging host.
        /// </summary>
        /// <param name="message">Message to be sent to the browser</param>
        /// <returns>True, if we are able to send the message to the browser. Otherwse false</returns>
        /// <remarks> the caller must ensure that the session is initialized before calling this method.</remarks>
        public bool SendMesage(string message)
        {
            lock (_browserLock)
            {
                byte[] messageInBytes = Encoding.UTF8.GetBytes(message);
                // we need to prefix the length of the message in bytes (4 byte count) when
                // sending messages to chrome browser.
                byte[] messageInByteswithPrefixLength = BitConverter.GetBytes(messageInBytes.Length).Concat(messageInBytes).ToArray();
                // False if the channel was closed, since _pipeClient is null after
                // OnBrowserClosed.
                return _pipeClient != null && _pipeClient.Write(messageInByteswithPrefixLength);
            }
        }
    }
}
