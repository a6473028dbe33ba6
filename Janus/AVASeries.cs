/*
 * Keeps one receiver object per address string, each with a background thread that opens a TCP
 * connection, asks for every state the events report and then reads answer frames until the socket
 * ends, trying again after a pause. Incoming bytes build up in a shared buffer that is cut into
 * frames by their length byte. Each frame with answer code 00 goes by command number to one of the
 * change events. Public commands build frames through _send, which writes them to the socket or,
 * when a SerialTX handler is attached, hands them to that handler as Latin-1 text instead. Power
 * state and the three now-playing fields are cached for PowerToggle and for the combined
 * now-playing event, and now-playing requests are queued under the receive buffer's lock because
 * their answers carry no field marker.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Janus.Crestron.Arcam.AVA_AVP
{
    // Arcam AV receivers over TCP (see the frames in arcam-protocol.md): one shared instance per IP address.
    public class AVASeries : IDisposable
    {
        /// <summary>
        /// Pause after a failed or dropped connection before the next attempt; Dispose cuts it
        /// short through _stop.
        /// </summary>
        private const int RetryMs = 3000;

        /// <summary>
        /// Keyed by the exact string passed to GetInstance, and also the lock that GetInstance and
        /// Dispose share.
        /// </summary>
        private static readonly Dictionary<string, AVASeries> _instances = new Dictionary<string, AVASeries>();
        private static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(AVASeries).FullName);

        /// <summary>
        /// Set only by Dispose, which wakes the retry wait so the reader thread checks _disposed at
        /// once instead of after RetryMs.
        /// </summary>
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        /// <summary>
        /// Bytes read but not yet cut into frames; the same object is the lock for
        /// _nowPlayingRequests and for starting the thread.
        /// </summary>
        private readonly List<byte> _received = new List<byte>();
        /// <summary>
        /// Last power state seen, indexed by the zone byte itself (1 or 2 as polled); PowerToggle
        /// reads it to pick on or off.
        /// </summary>
        private readonly bool[] _powerOn = new bool[3];
        /// <summary>
        /// Field codes F0-F2 in the order their 0x64 requests went out; each now-playing answer
        /// takes the oldest one.
        /// </summary>
        private readonly Queue<byte> _nowPlayingRequests = new Queue<byte>();
        /// <summary>
        /// Track, artist and album at indexes 0-2 (field code minus F0), kept between answers so
        /// the event can report all three together.
        /// </summary>
        private readonly string[] _nowPlaying = new string[3];
        /// <summary>
        /// Text for Bluetooth status bytes 0-5 of a 0x50 answer, looked up by the byte itself.
        /// </summary>
        private static readonly string[] _bluetoothStates = { "Not connected", "Connected", "Playing SBC", "Playing AAC", "Playing aptX", "Playing aptX HD" };
        private string _ipAddress;
        /// <summary>
        /// Started once per instance and never replaced, so CreateTCPConnection does nothing on
        /// later calls.
        /// </summary>
        private Thread _thread;
        /// <summary>
        /// Set by the reader thread while connected and cleared after; _send and Dispose read it
        /// without a lock.
        /// </summary>
        private TcpClient _client;
        /// <summary>
        /// Volatile so the reader thread sees the write from Dispose without a lock.
        /// </summary>
        private volatile bool _disposed;

        /// <summary>
        /// Every event but SerialTX is raised on the reader thread; SerialTX is raised on whichever
        /// thread sends.
        /// </summary>
        public event EventHandler<ConnectionStatusEventArgs> ConnectionChanged;
        public event EventHandler<PowerEventArgs> PowerChanged;
        public event EventHandler<MuteEventArgs> MuteChanged;
        public event EventHandler<VolumeEventArgs> VolumeChanged;
        public event EventHandler<InputEventArgs> InputChanged;
        public event EventHandler<BassEventArgs> BassChanged;
        public event EventHandler<TrebleEventArgs> TrebleChanged;
        public event EventHandler<Upmixer2chEventArgs> Upmixer2chChanged;
        public event EventHandler<CurrentUpmixerEventArgs> CurrentUpmixerChanged;
        public event EventHandler<NowPlayingEventArgs> NowPlayingChanged;
        public event EventHandler<NetPlaybackStatusEventArgs> NetPlaybackStatusChanged;
        public event EventHandler<BluetoothEventArgs> BluetoothChanged;
        public event EventHandler<SerialTXEventArgs> SerialTX;

        /// <summary>
        /// Written only by the reader thread, through _setConnected.
        /// </summary>
        public bool Connected { get; private set; }
        public ExtensionConfigChangedNotifier ExtensionConfigChangedNotifier { get; } = new ExtensionConfigChangedNotifier();

        /// <summary>
        /// Returns the cached instance for the address or creates one; creating does not connect,
        /// CreateTCPConnection does.
        /// </summary>
        public static AVASeries GetInstance(string ipAddress)
        {
            lock (_instances)
            {
                AVASeries instance;
                if (!_instances.TryGetValue(ipAddress, out instance))
                {
                    // The address is kept so Dispose can remove this entry.
                    instance = new AVASeries { _ipAddress = ipAddress };
                    _instances[ipAddress] = instance;
                }
                return instance;
            }
        }

        /// <summary>
        /// Only logs the model; nothing else here depends on it.
        /// </summary>
        public void SetModel(ushort model)
        {
            DBG.v("Model " + model);
        }

        #region Connection

        // Connects once per instance and keeps retrying while the unit is unreachable.
        public void CreateTCPConnection(string ipAddress, int port)
        {
            // Taking the lock makes the check and the thread start one step, so two calls at once
            // still start a single thread. A later call with another address or port is ignored;
            // the first pair is used for every reconnect.
            lock (_received)
            {
                if (_thread != null || _disposed)
                {
                    return;
                }
                // A background thread does not keep the process alive.
                _thread = new Thread(() => _run(ipAddress, port)) { IsBackground = true };
                _thread.Start();
            }
        }

        /// <summary>
        /// Reader loop: connect, reset the buffers, report connected, poll everything, then read
        /// until the stream ends or throws; after any end it reports disconnected and waits
        /// RetryMs, or until Dispose, before trying again.
        /// </summary>
        private void _run(string ipAddress, int port)
        {
            byte[] buffer = new byte[1024];
            while (!_disposed)
            {
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        // Connect blocks; a refusal or timeout throws into the catch, which logs
                        // and falls through to the retry wait.
                        client.Connect(ipAddress, port);
                        _client = client;
                        // Leftover bytes or pending now-playing requests from an earlier
                        // connection would misalign the new stream's frames and answers, so both
                        // are dropped before anything is sent.
                        lock (_received)
                        {
                            _received.Clear();
                            _nowPlayingRequests.Clear();
                        }
                        // Connected must be true before polling, because _send drops frames while
                        // it is false unless SerialTX has a handler.
                        _setConnected(true);
                        _pollAll();
                        int count;
                        // Read returns 0 when the unit closes the connection, ending the loop;
                        // Dispose closing the client makes Read throw instead.
                        while ((count = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                        {
                            _receive(buffer, count);
                        }
                    }
                }
                catch (Exception ex)
                {
                    DBG.w("Connection to " + ipAddress + ": " + ex.Message);
                }
                // Cleared before the disconnect is reported so _send stops writing to the closed
                // client.
                _client = null;
                // Only a real change is reported: a failed attempt while already disconnected
                // fires no event.
                if (Connected)
                {
                    _setConnected(false);
                }
                // Returns early once Dispose sets _stop, and the loop condition then ends the
                // thread.
                _stop.WaitOne(RetryMs);
            }
        }

        private void _setConnected(bool connected)
        {
            Connected = connected;
            DBG.i(connected ? "Connected" : "Disconnected");
            ConnectionChanged?.Invoke(this, new ConnectionStatusEventArgs { Connected = connected });
        }

        // Asks for every state that the events report.
        private void _pollAll()
        {
            // Power (00), volume (0D), mute (0E) and input (1D) for zones 1 and 2; data F0 asks
            // for the current value.
            for (byte zone = 1; zone <= 2; zone++)
            {
                foreach (byte command in new byte[] { 0x00, 0x0D, 0x0E, 0x1D })
                {
                    _send(zone, command, 0xF0);
                }
            }
            // Zone 1 only: bass (36), treble (35), 2-channel upmixer (10) and current upmixer
            // (11).
            foreach (byte command in new byte[] { 0x36, 0x35, 0x10, 0x11 })
            {
                _send(1, command, 0xF0);
            }
            // These answers come back later through _onNowPlaying, matched to the queue in the
            // order asked.
            PollNowPlaying(1);
            PollNetPlaybackStatus();
            PollBluetoothStatus();
        }

        /// <summary>
        /// Stops reconnecting, wakes the wait and closes the socket so a blocked Read throws; the
        /// cache entry is removed only if it still holds this object, so a newer instance for the
        /// same address stays. A disposed instance cannot reconnect, since CreateTCPConnection
        /// returns at once.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _stop.Set();
            _client?.Close();
            lock (_instances)
            {
                if (_ipAddress != null && _instances.ContainsKey(_ipAddress) && _instances[_ipAddress] == this)
                {
                    _instances.Remove(_ipAddress);
                }
            }
        }

        #endregion

        #region Frames

        /// <summary>
        /// Builds 21 Zn Cc Dl Data 0D (no answer code, unlike answers) and returns whether the
        /// frame was passed on. Example: _send(1, 0x0D, 30) gives 21 01 0D 01 1E 0D.
        /// </summary>
        private bool _send(byte zone, byte command, params byte[] data)
        {
            // Both are read once so a disconnect or a handler change cannot swap them between the
            // check and the use.
            TcpClient client = _client;
            EventHandler<SerialTXEventArgs> serialTx = SerialTX;
            if (serialTx == null && (client == null || !Connected))
            {
                DBG.w("Not connected, dropped command " + command.ToString("X2"));
                return false;
            }
            byte[] frame = new byte[data.Length + 5];
            frame[0] = 0x21;
            frame[1] = zone;
            frame[2] = command;
            frame[3] = (byte)data.Length;
            data.CopyTo(frame, 4);
            frame[frame.Length - 1] = 0x0D;
            DBG.v("TX " + BitConverter.ToString(frame));
            if (serialTx != null)
            {
                // Code page 28591 maps each byte 00-FF to the char of the same value, so the text
                // carries the frame bytes unchanged.
                serialTx(this, new SerialTXEventArgs { Message = Encoding.GetEncoding(28591).GetString(frame) });
                return true;
            }
            try
            {
                // Locking the client keeps frames sent from the reader thread's polls and from
                // callers' threads from interleaving on the stream.
                lock (client)
                {
                    client.GetStream().Write(frame, 0, frame.Length);
                }
                return true;
            }
            catch (Exception ex)
            {
                DBG.w("Send failed: " + ex.Message);
                return false;
            }
        }

        // Answers are 21 Zn Cc Ac Dl Data... 0D, cut by their length byte: data may hold 0D.
        private void _receive(byte[] buffer, int count)
        {
            // Frames are collected under the lock and dispatched after it, so event handlers run
            // outside it.
            List<byte[]> frames = new List<byte[]>();
            lock (_received)
            {
                for (int i = 0; i < count; i++)
                {
                    _received.Add(buffer[i]);
                }
                // Five bytes are needed to reach the length byte at index 4.
                while (_received.Count >= 5)
                {
                    // Bytes before a start byte 21 are dropped one at a time, which resynchronises
                    // after noise or a partial frame.
                    if (_received[0] != 0x21)
                    {
                        _received.RemoveAt(0);
                        continue;
                    }
                    // Five header bytes, the data and the end byte: a length byte of 3 gives a
                    // 9-byte frame.
                    int length = _received[4] + 6;
                    // An incomplete frame stays buffered until a later read brings the rest.
                    if (_received.Count < length)
                    {
                        break;
                    }
                    frames.Add(_received.GetRange(0, length).ToArray());
                    _received.RemoveRange(0, length);
                }
            }
            foreach (byte[] frame in frames)
            {
                DBG.v("RX " + BitConverter.ToString(frame));
                // Only answer code 00 carries state; any other code is logged and nothing is
                // dispatched.
                if (frame[3] != 0x00)
                {
                    DBG.w("Answer code " + frame[3].ToString("X2") + " for command " + frame[2].ToString("X2"));
                    continue;
                }
                byte[] data = new byte[frame[4]];
                Array.Copy(frame, 5, data, 0, data.Length);
                _dispatch(frame[1], frame[2], data);
            }
        }

        /// <summary>
        /// Picks the event by command byte and reads the first data byte for all but 0x64, which
        /// takes the whole data as ASCII text; unlisted commands are ignored.
        /// </summary>
        private void _dispatch(byte zone, byte command, byte[] data)
        {
            switch (command)
            {
                case 0x00:
                    // Any non-zero byte counts as on.
                    _powerOn[zone] = data[0] != 0;
                    PowerChanged?.Invoke(this, new PowerEventArgs { Zone = zone, IsOn = data[0] });
                    break;
                case 0x0D:
                    VolumeChanged?.Invoke(this, new VolumeEventArgs { Zone = zone, NativeLevel = data[0] });
                    break;
                case 0x0E:
                    // Mute is inverted on the wire: data 00 gives IsMuted 1, anything else gives
                    // 0.
                    MuteChanged?.Invoke(this, new MuteEventArgs { Zone = zone, IsMuted = (byte)(data[0] == 0 ? 1 : 0) });
                    break;
                case 0x1D:
                    // The streaming flag is set for VTUNER or Spotify and the Bluetooth flag for
                    // the Bluetooth input; both follow from the input code alone.
                    InputChanged?.Invoke(this, new InputEventArgs
                    {
                        Zone = zone,
                        Input = data[0],
                        IsNetworkStreaming = (byte)(data[0] == (byte)InputSource.VTUNER || data[0] == (byte)InputSource.Spotify ? 1 : 0),
                        IsBluetooth = (byte)(data[0] == (byte)InputSource.Bluetooth ? 1 : 0)
                    });
                    break;
                case 0x35:
                    // _decodeDb gives whole dB and the event carries ten times that: byte 83 gives
                    // -3, so DbX10 is -30.
                    TrebleChanged?.Invoke(this, new TrebleEventArgs { DbX10 = _decodeDb(data[0]) * 10 });
                    break;
                case 0x36:
                    BassChanged?.Invoke(this, new BassEventArgs { DbX10 = _decodeDb(data[0]) * 10 });
                    break;
                case 0x10:
                    Upmixer2chChanged?.Invoke(this, new Upmixer2chEventArgs { Mode = data[0] });
                    break;
                case 0x11:
                    CurrentUpmixerChanged?.Invoke(this, new CurrentUpmixerEventArgs { Mode = data[0] });
                    break;
                case 0x1C:
                    // Status 2 reads as playing and 3 as paused; any other value clears both
                    // flags.
                    NetPlaybackStatusChanged?.Invoke(this, new NetPlaybackStatusEventArgs { IsPlaying = (byte)(data[0] == 2 ? 1 : 0), IsPaused = (byte)(data[0] == 3 ? 1 : 0) });
                    break;
                case 0x50:
                    BluetoothChanged?.Invoke(this, new BluetoothEventArgs { StatusText = _bluetoothStates[data[0]] });
                    break;
                case 0x64:
                    _onNowPlaying(Encoding.ASCII.GetString(data));
                    break;
            }
        }

        // Now-playing answers do not say which field they hold: they come back in the order asked. One the unit
        // sends by itself says that what plays has changed, so all three are asked for again.
        private void _onNowPlaying(string text)
        {
            byte field;
            lock (_received)
            {
                // With no request pending, the answer came from the unit on its own: its text is
                // dropped and all three fields are asked for again, queued inside this lock before
                // any answer can be matched.
                if (_nowPlayingRequests.Count == 0)
                {
                    PollNowPlaying(1);
                    return;
                }
                field = _nowPlayingRequests.Dequeue();
            }
            // Example: field F1 lands at index 1, the artist.
            _nowPlaying[field - 0xF0] = text;
            // The event fires once per round, on the album answer, since F2 is asked last.
            if (field == 0xF2)
            {
                NowPlayingChanged?.Invoke(this, new NowPlayingEventArgs { Track = _nowPlaying[0], Artist = _nowPlaying[1], Album = _nowPlaying[2] });
            }
        }

        // Tone: 00-0C = 0..+12 dB, 81-8C = -1..-12 dB.
        private static int _decodeDb(byte value)
        {
            // Example: 05 gives +5, and 8C gives 128 - 140 = -12.
            return value > 0x80 ? 0x80 - value : value;
        }

        private static byte _encodeDb(double db)
        {
            // Math.Round rounds halves to even, so 2.5 gives 2; -2.6 gives -3, which encodes as
            // 0x80 + 3 = 83.
            int value = (int)Math.Round(db);
            return (byte)(value < 0 ? 0x80 - value : value);
        }

        #endregion

        #region Commands

        // RC5 keys: system 16 for zone 1, 23 for zone 2.
        private void _rc5(byte zone, byte zone1Key, byte zone2Key)
        {
            // Always sent to zone 1 with command 08; the RC5 system byte picks the zone. Example:
            // ToggleMute(2) sends 21 01 08 02 17 03 0D.
            _send(1, 0x08, zone == 1 ? (byte)16 : (byte)23, zone == 1 ? zone1Key : zone2Key);
        }

        /// <summary>
        /// Both zones use key 123 for on and 124 for off, each under its own system code.
        /// </summary>
        public void PowerOn(byte zone) { _rc5(zone, 123, 123); }
        public void PowerOff(byte zone) { _rc5(zone, 124, 124); }

        public void PowerToggle(byte zone)
        {
            // Works from the last reported state, so before the first power answer it sends on.
            if (_powerOn[zone])
            {
                PowerOff(zone);
            }
            else
            {
                PowerOn(zone);
            }
        }

        public void ToggleMute(byte zone) { _rc5(zone, 13, 3); }

        public void SetMute(byte zone, byte muted)
        {
            // Any non-zero value mutes; the keys differ by zone, 26 or 4 to mute and 120 or 5 to
            // unmute.
            if (muted != 0)
            {
                _rc5(zone, 26, 4);
            }
            else
            {
                _rc5(zone, 120, 5);
            }
        }

        public void IncrementVolume(byte zone) { _rc5(zone, 16, 1); }
        public void DecrementVolume(byte zone) { _rc5(zone, 17, 2); }
        /// <summary>
        /// Only the low byte of the value is sent, so 0-255 pass as they are.
        /// </summary>
        public void SetVolume(byte zone, ushort volume) { _send(zone, 0x0D, (byte)volume); }
        public void SetInput(byte zone, ushort input) { _send(zone, 0x1D, (byte)input); }
        public void SetUpmixerMode2ch(ushort mode) { _send(1, 0x10, (byte)mode); }
        public void SetBassDb(double db) { _send(1, 0x36, _encodeDb(db)); }
        /// <summary>
        /// F1 and F2 step the unit's current value up or down; the answer brings the new level
        /// through BassChanged.
        /// </summary>
        public void IncrementBass() { _send(1, 0x36, 0xF1); }
        public void DecrementBass() { _send(1, 0x36, 0xF2); }
        public void SetTrebleDb(double db) { _send(1, 0x35, _encodeDb(db)); }
        public void IncrementTreble() { _send(1, 0x35, 0xF1); }
        public void DecrementTreble() { _send(1, 0x35, 0xF2); }
        /// <summary>
        /// Always under system 16, the zone 1 key set.
        /// </summary>
        public void SimulateIR(byte code) { _send(1, 0x08, 16, code); }
        /// <summary>
        /// Slot 0 is sent as 4; any other slot is sent as it is.
        /// </summary>
        public void SetRoomEq(byte slot) { _send(1, 0x37, slot == 0 ? (byte)4 : slot); }
        /// <summary>
        /// Sent in 5 ms steps, rounded down: 123 ms sends 24, that is 120 ms.
        /// </summary>
        public void SetLipSyncMs(ushort ms) { _send(1, 0x40, (byte)(ms / 5)); }
        public void PollInput(byte zone) { _send(zone, 0x1D, 0xF0); }
        public void PollNetPlaybackStatus() { _send(1, 0x1C, 0xF0); }
        public void PollBluetoothStatus() { _send(1, 0x50, 0xF0); }

        public void PollNowPlaying(byte zone)
        {
            foreach (byte field in new byte[] { 0xF0, 0xF1, 0xF2 })
            {
                lock (_received)
                {
                    // A field is queued only when its send succeeded, and send and enqueue share
                    // the lock, so _onNowPlaying never sees an answer before its request is
                    // queued.
                    if (_send(zone, 0x64, field))
                    {
                        _nowPlayingRequests.Enqueue(field);
                    }
                }
            }
        }

        #endregion
    }
}
