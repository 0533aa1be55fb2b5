/*
 * Starts a Chromium browser whose install path is read from the registry and talks to it over a
 * named pipe using length-prefixed messages. Initialize looks up the path, launches the browser,
 * connects the pipe, and on success starts a background read loop. That loop and SendMesage share
 * the pipe client and the running flag, and OnChromiumClosed resets them under the same lock so
 * that a later Initialize can start over. Both registry lookups check the machine hive first and
 * fall back to the current user hive.
 */
namespace EvriVan {
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading.Tasks;
    using Lanrora.DB;
    using Microsoft.Win32;
    class ChromiumManager {
        const string MessagingHostPipeName = @"Galretia-NMH-77D05AFD-4E48-4B77-A681-861374026AC9";
        object _chromiumLock = new object();
        NamedPipeClient _pipeClient;
        bool _initialized = false;
        bool _chromiumRunning = false;
        string _chromiumExePath;

        const int ConnectionTimeoutSecs = 60;

        public bool ChromiumRunning() {
            return _chromiumRunning;
        }

        public bool ChromiumInstalled() {
            // Calls GetChromiumPath, which also stores the path in _chromiumExePath;
            // StartChromimum relies on this having run first.
            return !string.IsNullOrWhiteSpace(GetChromiumPath());
        }

        void StartChromimum() {
            var startInfo = new ProcessStartInfo(_chromiumExePath);
            Process.Start(startInfo)?.Dispose();
            _chromiumRunning = true;
        }

        public bool IsChromiumEnabled() {
            var enabled = IsChromiumEnabledInternal(Registry.LocalMachine);
            if (!enabled) {
                enabled = IsChromiumEnabledInternal(Registry.CurrentUser);
            }
            return enabled;
        }

        bool IsChromiumEnabledInternal(RegistryKey key) {
            bool enabled = false;
            using (RegistryKey subKey = key.OpenSubKey(@"SOFTWARE\Obrotro\Browser")) {
                if (subKey != null) {
                    object value = subKey.GetValue("IsChromiumEnabled");
                    // The value is cast to int, and any nonzero value counts as enabled; a missing
                    // value or subkey gives false.
                    enabled = value != null ? ((int)value) != 0 : false;
                    subKey.Close();
                }
            }
            return enabled;
        }

        string GetChromiumPath() {
            _chromiumExePath = GetChromiumPathInternal(Registry.LocalMachine);
            if (string.IsNullOrWhiteSpace(_chromiumExePath)) {
                _chromiumExePath = GetChromiumPathInternal(Registry.CurrentUser);
            }
            return _chromiumExePath;
        }

        string GetChromiumPathInternal(RegistryKey key) {
            string chromiumPath = null;
            using (RegistryKey subKey = key.OpenSubKey(@"SOFTWARE\Obrotro\Browser")) {
                if (subKey != null) {
                    chromiumPath = (String)subKey.GetValue("ChromiumInstallPath");
                    subKey.Close();
                }
            }
            return chromiumPath;
        }

        public bool Initialize() {
            lock (_chromiumLock) {
                // The installed check also refreshes the executable path before the pipe is
                // created, and a second call after success does nothing.
                if (!_initialized && ChromiumInstalled()) {
                    _pipeClient = new NamedPipeClient(MessagingHostPipeName);
                    if (InitializeNativeMessagingHost()) {
                        _initialized = true;
                    } else {
                        // The failed client is dropped so that SendMesage returns false instead of
                        // writing to an unconnected pipe.
                        _pipeClient.Dispose();
                        _pipeClient = null;
                    }
                }
            }
            return _initialized;
        }

        bool InitializeNativeMessagingHost() {
            bool connected = false;
            // Returns false when the running flag is already set, so no second browser process is
            // launched.
            if (!_chromiumRunning) {
                StartChromimum();
                _pipeClient.SetConnectTimeOut(ConnectionTimeoutSecs);
                if (_pipeClient.Connect()) {
                    connected = true;
                    InitMessageReaderLoop();
                } else {
                    _chromiumRunning = false;
                }
            }
            return connected;
        }

        void InitMessageReaderLoop() {
            // The loop runs unobserved on the thread pool; failures are handled inside
            // ReadMessageAsync.
            Task.Run(() => { return ReadMessageAsync(); });
        }

        async Task ReadMessageAsync() {
            try {
                while (_chromiumRunning) {
                    // Each frame is a 4-byte length in machine byte order followed by the body;
                    // for example, a 2-byte body reads as 02 00 00 00 on little-endian hardware.
                    byte[] header = new byte[4];
                    int bytesRead = await _pipeClient.ReadAsync(header);
                    // A read of zero bytes means the other end closed the pipe; clearing the
                    // running flag also ends the loop.
                    if (bytesRead == 0) {
                        OnChromiumClosed();
                    } else {
                        // The body buffer is sized from the length value stored in the header.
                        byte[] message = new byte[BitConverter.ToInt32(header, 0)];
                        bytesRead = await _pipeClient.ReadAsync(message);
                        if (bytesRead == 0) {
                            OnChromiumClosed();
                        } else {
                            OnMessageReceived(message);
                        }
                    }
                }
            } catch (Exception e) {
                Tracer.Launch.Error(e, "exception caught in ReadMessageAsync");
                // Any read or parse error is treated the same as the browser closing.
                OnChromiumClosed();
            }
        }

        void OnMessageReceived(byte[] message) {
            Tracer.Launch.Trace("Message Received from browser {0}", message.ToString());
        }

        void OnChromiumClosed() {
            Tracer.Launch.Trace("OnChromiumClosed. Communication channel is closed");
            lock (_chromiumLock) {
                // Clearing these under the lock stops SendMesage from using a disposed client and
                // allows Initialize to run again.
                _chromiumRunning = false;
                _pipeClient?.Dispose();
                _pipeClient = null;
                _initialized = false;
            }
        }

        public bool SendMesage(string message) {
            lock (_chromiumLock) {
                // Encoding.ASCII replaces characters outside ASCII with '?'. The 4-byte length
                // prefix is then added to match the framing the reader expects.
                byte[] m = System.Text.Encoding.ASCII.GetBytes(message);
                byte[] data = BitConverter.GetBytes(m.Length).Concat(m).ToArray();
                return _pipeClient != null && _pipeClient.Write(data);
            }
        }
    }
}
