/*
 * Tests the AV receiver driver three ways: against the simulated unit, against a raw TcpListener
 * playing the unit, and with in-process transports. ReceiverTests keeps the latest value per
 * AvrStateObjects and waits for surround mode feedback before each test; its properties cast those
 * values. ReceiverConnectionTests starts the driver before anything listens, to check dropped
 * commands and reconnection, and feeds hand-built frames. ReceiverSerialTests acts as both the
 * SIMPL transport and the COM port, recording each string sent.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using ArcamDevice;
using AVReceiver_Arcam_AVA35_IP;
using AVReceiverSolution;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.RADAVReceiver;
using Crestron.SimplSharp;
using Xunit;

namespace Tests
{
    public class ReceiverTests : IDisposable
    {
        private readonly string _address = Wait.NextAddress();
        private readonly ArcamUnit _unit;
        private readonly AVReceiver_Arcam_Receiver_IP _receiver = new();
        /// <summary>
        /// Last value wins for each state, so properties show the newest feedback.
        /// </summary>
        private readonly ConcurrentDictionary<AvrStateObjects, object> _state = new();

        public ReceiverTests()
        {
            _unit = new ArcamUnit(_address);
            _unit.Start();
            _receiver.StateChanged += (state, value) => _state[state] = value;
            _receiver.Initialize(new IPAddress(_address), 50000);
            // Surround mode feedback is taken as the sign that the unit's initial status answers
            // have arrived.
            Wait.Until(() => _state.ContainsKey(AvrStateObjects.SurroundModeIs));
        }

        private AVRProtocol Protocol => (AVRProtocol)_receiver.DeviceProtocol;
        /// <summary>
        /// AvrZone[0] holds zone 2; the main zone is driven through the protocol itself.
        /// </summary>
        private AAvrZone Zone2 => Protocol.AvrZoneData.AvrZone[0];
        private Volume Volume => (Volume)_state[AvrStateObjects.MasterVolume];
        private Audio Audio => (Audio)_state[AvrStateObjects.AudioSettings];
        private SurroundMode Surround => (SurroundMode)_state[AvrStateObjects.SurroundModeIs];
        private AudioConnections Input => ((AudioInput)_state[AvrStateObjects.SelectAudio]).AudioInputIs;
        private bool PowerIsOn => ((Power)_state[AvrStateObjects.PowerState]).PowerIsOn;

        public void Dispose()
        {
            _receiver.Dispose();
            _unit.Stop();
        }

        [Fact]
        public void Connect_ReportsConnectionAndTheUnitsState()
        {
            Assert.True((bool)_state[AvrStateObjects.Connection]);
            // The simulated unit starts with zone 1 at 30 and zone 2 at 20 percent.
            Assert.Equal(30u, Volume.VolumeIs);
            Wait.Until(() => Zone2.VolumePercent == 20);
        }

        [Fact]
        public void Power_OffAndOn()
        {
            Protocol.PowerOff();
            // The unit's power byte for zone 1 is 0 in standby.
            Wait.Until(() => !PowerIsOn && _unit.State(1, 0x00)[0] == 0);
            Protocol.PowerOn();
            Wait.Until(() => PowerIsOn);
        }

        [Fact]
        public void Mute_OnOffAndToggle()
        {
            Protocol.MuteOn();
            // The unit's mute byte is 0 while muted.
            Wait.Until(() => Volume.MuteIsOn && _unit.State(1, 0x0E)[0] == 0);
            Protocol.MuteOff();
            Wait.Until(() => !Volume.MuteIsOn);
            Protocol.Mute();
            Wait.Until(() => Volume.MuteIsOn);
        }

        [Fact]
        public void Volume_SetUpAndDown()
        {
            Protocol.SetVolume(40);
            Wait.Until(() => Volume.VolumeIs == 40 && _unit.State(1, 0x0D)[0] == 40);
            // Each press moves the volume by one step: 40 to 41, then back to 40.
            Protocol.PressVolumeUp();
            Wait.Until(() => Volume.VolumeIs == 41);
            Protocol.PressVolumeDown();
            Wait.Until(() => Volume.VolumeIs == 40);
        }

        [Fact]
        public void BassAndTreble_PercentToNegativeDbAndBack()
        {
            Protocol.SetBass(25);
            // 25 percent becomes -6 dB, which the unit holds as 0x86, and the feedback turns it
            // back into 25 percent.
            Wait.Until(() => Audio.BassDbIs == "-6" && Audio.BassPercentIs == 25 && _unit.State(1, 0x36)[0] == 0x86);
            Protocol.BassUp(CommandAction.Press);
            Protocol.TrebleDown(CommandAction.Press);
            // Each press moves one dB: bass from -6 to -5, treble down to -1.
            Wait.Until(() => Audio.BassDbIs == "-5" && Audio.TrebleDbIs == "-1");
        }

        [Fact]
        public void SurroundMode_SelectAndCycle()
        {
            Protocol.ChangeSurroundMode(SurroundModeType.PRO_LOGIC_IIMOVIE);
            Wait.Until(() => Surround.SurroundModeIs == SurroundModeType.PRO_LOGIC_IIMOVIE);
            Protocol.SurroundModeCycle();
            // The next mode in the cycle is checked through its string.
            Wait.Until(() => Surround.SurroundModeStringIs == "Upmix51EFFECT");
        }

        [Fact]
        public void Input_FeedbackNamesTheSelectedConnection()
        {
            Protocol.SetAudioInput(AudioConnections.HDMI2);
            Wait.Until(() => Input == AudioConnections.HDMI2);
            Protocol.SetVideoInput(VideoConnections.HDMISWINPUT3);
            // Selecting video input 3 is reported as audio input HDMI3, since both feed back
            // through one source selection.
            Wait.Until(() => Input == AudioConnections.HDMI3);
        }

        [Fact]
        public void Zone2_ThroughTheOverrides()
        {
            // default is passed for the zone, yet the overrides act on zone 2.
            Protocol.OverrideZonePowerOn(default);
            Wait.Until(() => Zone2.PowerIsOn);
            Protocol.OverrideZonePowerToggle(default);
            Protocol.OverrideZoneMute(default);
            Protocol.OverrideZoneSetVolume(default, 33);
            Protocol.OverrideZoneVolumeUp(default, CommandAction.Press);
            // Toggle turns zone 2 off again, and 33 plus one press gives 34.
            Wait.Until(() => !Zone2.PowerIsOn && Zone2.IsMuted && Zone2.VolumePercent == 34);
            Protocol.OverrideZoneSetVideoInputSource(default, VideoConnections.HDMISWINPUT5);
            // Video input 5 sets zone 2's source byte to 6 while zone 1's stays at 2.
            Wait.Until(() => _unit.State(2, 0x1D)[0] == 6 && _unit.State(1, 0x1D)[0] == 2);
        }

        [Fact]
        public void ConsoleDebug_SetsWhatIsPrinted_AndKeepsItOnAnUnknownLevel()
        {
            TextWriter console = Console.Out;
            StringWriter output = new();
            Console.SetOut(output);
            // The unknown level "x" prints usage and keeps "v", so the power-off frame below is
            // printed.
            Protocol.ConsoleCommand(new SimplSharpString("debug v"));
            Protocol.ConsoleCommand(new SimplSharpString("debug x"));
            Protocol.PowerOff();
            Protocol.ConsoleCommand(new SimplSharpString("debug w"));
            Protocol.PowerOn();
            Console.SetOut(console);
            Assert.Contains("usage: debug", output.ToString());
            Assert.Contains("TX 21-01-08-02-10-7C-0D", output.ToString());
            // At level "w" the power-on frame is no longer printed.
            Assert.DoesNotContain("TX 21-01-08-02-10-7B-0D", output.ToString());
        }

        [Fact]
        public void UnmappedSurroundModeOrInput_SendsNothing()
        {
            // 99 has no mapping in either enum. PowerOff goes after them as a marker: once its
            // feedback arrives, the surround byte is still 0 and the input byte still 2.
            Protocol.ChangeSurroundMode((SurroundModeType)99);
            Protocol.SetAudioInput((AudioConnections)99);
            Protocol.PowerOff();
            Wait.Until(() => !PowerIsOn);
            Assert.Equal(0, _unit.State(1, 0x10)[0]);
            Assert.Equal(2, _unit.State(1, 0x1D)[0]);
        }
    }

    public class ReceiverConnectionTests
    {
        private readonly string _address = Wait.NextAddress();
        private readonly AVReceiver_Arcam_Receiver_IP _receiver = new();
        private readonly ConcurrentQueue<object> _feedback = new();

        public ReceiverConnectionTests()
        {
            // Every feedback is queued in order, so the test can see how many arrived and which
            // came last.
            _receiver.StateChanged += (state, value) => _feedback.Enqueue(value);
            _receiver.Initialize(new IPAddress(_address), 50000);
        }

        [Fact]
        public void CommandsWhileDisconnectedAreDropped_AndTheDriverRetries()
        {
            ((AVRProtocol)_receiver.DeviceProtocol).PowerOff();
            // The unit starts after PowerOff was issued, so that command was dropped; a single
            // Power report still showing on proves it.
            ArcamUnit unit = new(_address);
            unit.Start();
            Wait.Until(() => _feedback.OfType<Power>().Any());
            Assert.True(_feedback.OfType<Power>().Single().PowerIsOn);
            _receiver.Dispose();
            // After Dispose the last feedback is the connection going false.
            Wait.Until(() => _feedback.Last() is false);
            unit.Stop();
        }

        // A frame split across reads, data holding 0D, and an answer with a non-zero answer code.
        [Fact]
        public void FramesAreCutByLength_AndErrorAnswersRaiseNothing()
        {
            // The test plays the unit itself so it controls how bytes are split.
            TcpListener listener = new(System.Net.IPAddress.Parse(_address), 50000);
            listener.Start();
            using (TcpClient client = listener.AcceptTcpClient())
            {
                // A volume frame whose one data byte is 0x0D; only the length shows that this byte
                // is data and not the end.
                client.GetStream().Write([0x21, 0x01, 0x0D, 0x00, 0x01]);
                // The pause makes the two writes likely to reach the driver as separate reads.
                Thread.Sleep(100);
                client.GetStream().Write([0x0D, 0x0D, 0x21, 0x01, 0x00, 0x85, 0x01, 0x01, 0x0D, 0x21, 0x01, 0x00, 0x00, 0x01, 0x00, 0x0D]);
                Wait.Until(() => _feedback.OfType<Power>().Any());
            }
            // 13 is the 0x0D data byte; the power frame with answer code 0x85 must raise nothing,
            // leaving only the later power-off report.
            Assert.Equal(13u, _feedback.OfType<Volume>().Single().VolumeIs);
            Assert.False(_feedback.OfType<Power>().Single().PowerIsOn);
            _receiver.Dispose();
            listener.Stop();
        }
    }

    /// <summary>
    /// Inheriting SimplTransport and implementing IComPort lets the test capture what each path
    /// sends.
    /// </summary>
    public class ReceiverSerialTests : SimplTransport, IComPort
    {
        private readonly List<string> _sent = new();

        public override void Send(string message, object options) => _sent.Add("SIMPL " + message);

        void IComPort.Send(string message) => _sent.Add("COM " + message);

        [Fact]
        public void SerialCommands_ReachTheSimplTransportOrTheComPort()
        {
            AVRProtocol simpl = new(this, 1);
            // When a COM port is given, frames go to it rather than to the SimplTransport passed
            // alongside.
            AVRProtocol com = new(new SimplTransport(), 1, this);
            simpl.Initialize(null);
            com.Initialize(null);
            simpl.PowerOn();
            com.SetVolume(40);
            // Power on is 21 01 08 02 10 7B 0D; volume 40 is sent as 0x28 in a command 0D frame.
            Assert.Equal(["SIMPL \x21\x01\x08\x02\x10\x7B\x0D", "COM \x21\x01\x0D\x01\x28\x0D"], _sent);
        }
    }
}
