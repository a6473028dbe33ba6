// Stand-in for the Arcam unit (AVA35, ID500, Radia): keeps real state and answers the frames of arcam-protocol.md.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ArcamDevice
{
    public class ArcamUnit
    {
        private const int UpmixerModes = 11;

        private readonly TcpListener _listener;
        private readonly List<NetworkStream> _clients = new();
        private readonly Dictionary<(byte Zone, byte Command), byte[]> _state = new()
        {
            { (1, 0x00), [1] }, { (1, 0x0D), [30] }, { (1, 0x0E), [1] }, { (1, 0x1D), [2] },
            { (2, 0x00), [0] }, { (2, 0x0D), [20] }, { (2, 0x0E), [1] }, { (2, 0x1D), [1] },
            { (1, 0x35), [0] }, { (1, 0x36), [0] }, { (1, 0x10), [0] }, { (1, 0x11), [0] },
            { (1, 0x37), [0] }, { (1, 0x40), [0] }, { (1, 0x1C), [0] }, { (1, 0x50), [0] },
        };
        private readonly string[] _nowPlaying = { "", "", "" };
        private readonly Dictionary<string, byte> _typedCommands = new() { { "playback", 0x1C }, { "bluetooth", 0x50 }, { "source", 0x1D } };

        public ArcamUnit(string address)
        {
            _listener = new TcpListener(IPAddress.Parse(address), 50000);
        }

        public byte[] State(byte zone, byte command)
        {
            lock (_state)
            {
                return _state[(zone, command)];
            }
        }

        // Lines typed on the stand-in change what it plays.
        public void Type(string line)
        {
            string[] words = line.Split(' ', 2);
            string text = words.Length > 1 ? words[1] : "";
            int field = Array.IndexOf(new[] { "track", "artist", "album" }, words[0]);
            lock (_state)
            {
                if (field >= 0)
                {
                    _nowPlaying[field] = text;
                    _broadcast(1, 0x64, Encoding.ASCII.GetBytes(_nowPlaying[0]));
                }
                else if (_typedCommands.TryGetValue(words[0], out byte command) && byte.TryParse(text, out byte value))
                {
                    _change(1, command, command == 0x50 ? [value, .. Encoding.ASCII.GetBytes(_nowPlaying[0])] : [value]);
                }
                else
                {
                    Console.WriteLine("track|artist|album TEXT, playback 0-3, bluetooth 0-5, source INPUT");
                }
            }
        }

        public void Start()
        {
            _listener.Start();
            _ = _acceptAsync();
        }

        public void Stop()
        {
            _listener.Stop();
            lock (_clients)
            {
                _clients.ForEach(client => client.Close());
            }
        }

        private async Task _acceptAsync()
        {
            try
            {
                while (true)
                {
                    _ = _serveAsync(await _listener.AcceptTcpClientAsync());
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
            }
        }

        // Commands are 21 Zn Cc Dl Data... 0D, cut by their length byte.
        private async Task _serveAsync(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            lock (_clients)
            {
                _clients.Add(stream);
            }
            List<byte> pending = new();
            byte[] buffer = new byte[1024];
            try
            {
                int count;
                while ((count = await stream.ReadAsync(buffer)) > 0)
                {
                    pending.AddRange(buffer.Take(count));
                    while (pending.Count >= 5 && pending.Count >= pending[3] + 5)
                    {
                        byte[] frame = pending.Take(pending[3] + 5).ToArray();
                        pending.RemoveRange(0, frame.Length);
                        lock (_state)
                        {
                            _handle(stream, frame[1], frame[2], frame[4..^1]);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
            }
            lock (_clients)
            {
                _clients.Remove(stream);
            }
            client.Dispose();
        }

        private void _handle(NetworkStream client, byte zone, byte command, byte[] data)
        {
            Console.WriteLine($"zone {zone} command {command:X2} data {BitConverter.ToString(data)}");
            if (data.Length == 0)
            {
                _answer(client, zone, command, 0x86, data);
            }
            else if (command == 0x08 && data.Length == 2)
            {
                _answer(client, zone, command, 0x00, data);
                _rc5(data[0], data[1]);
            }
            else if (command == 0x64 && data[0] >= 0xF0 && data[0] <= 0xF2)
            {
                _answer(client, zone, command, 0x00, Encoding.ASCII.GetBytes(_nowPlaying[data[0] - 0xF0]));
            }
            else if (!_state.ContainsKey((zone, command)))
            {
                _answer(client, zone, command, 0x83, data);
            }
            else if (data[0] == 0xF0)
            {
                _answer(client, zone, command, 0x00, State(zone, command));
            }
            else
            {
                byte[]? value = _newValue(command, data[0], State(zone, command)[0]);
                if (value == null)
                {
                    _answer(client, zone, command, 0x84, data);
                }
                else
                {
                    _change(zone, command, value);
                }
            }
        }

        private static byte[]? _newValue(byte command, byte value, byte old)
        {
            switch (command)
            {
                case 0x0D when value <= 99:
                case 0x10:
                case 0x1D:
                case 0x40 when value <= 0x32:
                    return [value];
                case 0x37 when value >= 1 && value <= 4:
                    return [(byte)(value % 4)];
                case 0x35:
                case 0x36:
                    int db = value == 0xF1 ? _decode(old) + 1 : value == 0xF2 ? _decode(old) - 1 : _decode(value);
                    return [_encode(Math.Clamp(db, -12, 12))];
                default:
                    return null;
            }
        }

        private static int _decode(byte value) => value > 0x80 ? 0x80 - value : value;

        private static byte _encode(int db) => (byte)(db < 0 ? 0x80 - db : db);

        private void _rc5(byte system, byte key)
        {
            byte zone = system == 23 ? (byte)2 : (byte)1;
            byte volume = State(zone, 0x0D)[0];
            switch ((system, key))
            {
                case (16, 123) or (23, 123):
                case (16, 124) or (23, 124):
                    _change(zone, 0x00, [key == 123 ? (byte)1 : (byte)0]);
                    break;
                case (16, 13) or (23, 3):
                    _change(zone, 0x0E, [(byte)(State(zone, 0x0E)[0] ^ 1)]);
                    break;
                case (16, 26) or (23, 4):
                case (16, 120) or (23, 5):
                    _change(zone, 0x0E, [key == 26 || key == 4 ? (byte)0 : (byte)1]);
                    break;
                case (16, 16) or (23, 1):
                    _change(zone, 0x0D, [(byte)Math.Min(volume + 1, 99)]);
                    break;
                case (16, 17) or (23, 2):
                    _change(zone, 0x0D, [(byte)Math.Max(volume - 1, 0)]);
                    break;
                case (16, 32):
                    byte mode = (byte)((State(1, 0x10)[0] + 1) % UpmixerModes);
                    _change(1, 0x10, [mode]);
                    break;
            }
        }

        // A state change goes to every client, the one that asked for it included.
        private void _change(byte zone, byte command, byte[] value)
        {
            _state[(zone, command)] = value;
            _broadcast(zone, command, value);
            if (command == 0x10)
            {
                _change(1, 0x11, value);
            }
        }

        private void _broadcast(byte zone, byte command, byte[] value)
        {
            List<NetworkStream> clients;
            lock (_clients)
            {
                clients = _clients.ToList();
            }
            foreach (NetworkStream client in clients)
            {
                _answer(client, zone, command, 0x00, value);
            }
        }

        private static void _answer(NetworkStream client, byte zone, byte command, byte answer, byte[] data)
        {
            byte[] frame = [0x21, zone, command, answer, (byte)data.Length, .. data, 0x0D];
            try
            {
                lock (client)
                {
                    client.Write(frame);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
            }
        }
    }
}
