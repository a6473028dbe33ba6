/*
 * Adapts an Arcam AVA/AVP-series receiver driver object (AVASeries) to the Crestron AV receiver
 * base protocol so that receiver commands and feedback flow through it. The constructors record
 * one of three transports: an IP address, a COM port or a SIMPL transport. Initialize then creates
 * or looks up the driver object, subscribes to its feedback events and either opens a TCP link or
 * routes the driver's outgoing serial data to the chosen port. Crestron commands are translated
 * through static lookup tables and dB/percent conversions into zone 1 or zone 2 calls, and device
 * events come back either through FireEvent for zone 1 or into the Zone 2 object. Every command
 * method uses _instance, which is only assigned in Initialize, so Initialize must run first.
 */
using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Crestron.RAD.Common;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.RADAVReceiver;
using Janus.Crestron.Arcam.AVA_AVP;
using Janus.Debug;

namespace AVReceiverSolution
{
    /// <summary>
    /// Zone 1 is driven through the base-class command overrides, and zone 2 through the Override*
    /// methods, which always report the command as handled.
    /// </summary>
    public class AVRProtocol : AAVReceiverProtocol, IDisposable
    {
        /// <summary>
        /// Assigned only when null in Initialize. For IP control it comes from
        /// AVASeries.GetInstance keyed by the address; otherwise it is a new object.
        /// </summary>
        private AVASeries _instance;

        #region For Arcam DriverUI

        /// <summary>
        /// Splits on single spaces, so "debug level 3" becomes three tokens, and forwards the whole
        /// array only when the first token contains "debug" in any case. An empty command splits to
        /// one empty token and does nothing.
        /// </summary>
        public void ConsoleCommand(SimplSharpString cmd)
        {
            string[] command = cmd.ToString().Split(new char[] { ' ' });
            if (command[0].ToLower().Contains("debug"))
            {
                Debug.ConsoleCommand(command);
            }
        }

        #endregion

        /// <summary>
        /// Sent to the driver as a ushort by SetModel. It is ModelID.NONE when a constructor
        /// without a model is used.
        /// </summary>
        private readonly ModelID _modelId;

        // Alternative Com Ports or Ip controlled wrapper classes.
        protected IComPort _comPort;
        // Or SIMPL Serial string wrapper from a module.
        protected SimplTransport _simplComPort;

        /// <summary>
        /// Set only by the IP constructors. A non-empty value with no COM or SIMPL port selects the
        /// IP path in Initialize.
        /// </summary>
        protected string _ipAddress;
        protected int _port;

        /// <summary>
        /// Cached so that each MasterVolume event carries both the current level and the mute
        /// state, whichever of the two changed.
        /// </summary>
        private ushort _zone1Volume;
        private bool _zone1Muted;
        /// <summary>
        /// Mirrors the last connection event from the driver.
        /// </summary>
        private bool _connected;

        /// <summary>
        /// Filled from AvrZoneData in Initialize. While it is null, zone 2 feedback handlers hit an
        /// exception, catch it and log it.
        /// </summary>
        private AAvrZone _zone2; // may be null if no Zone2 configured

        // Audio state — accumulated from per-command callbacks(bass/treble arrive individually).
        private int _bassPercent;
        /// <summary>
        /// Bass and treble arrive in separate events. Each handler reports both, so the other
        /// tone's last values are kept here. Until its first event, each field holds 0.
        /// </summary>
        private double _bassDb;
        private int _treblePercent;
        private double _trebleDb;

        // Maps a Crestron SurroundModeType to the Arcam upmixer mode.
        private static readonly Dictionary<SurroundModeType, Janus.Crestron.Arcam.AVA_AVP.UpmixerMode> _surroundModeToUpmixer =
            new Dictionary<SurroundModeType, Janus.Crestron.Arcam.AVA_AVP.UpmixerMode>
            {
                { SurroundModeType.DOLBYDIGITALPLUS301,  UpmixerMode.Upmix71Effect },
                { SurroundModeType.PRO_LOGIC_IIGAME,      UpmixerMode.Upmix51EFFECT },
                { SurroundModeType.PRO_LOGIC_IIx_MOVIE,   UpmixerMode.Upmix71Neo6Cinema },
                { SurroundModeType.PRO_LOGIC_IIx_MUSIC,   UpmixerMode.Upmix71Neo6Music },
                { SurroundModeType.PRO_LOGIC_IIMOVIE,     UpmixerMode.Upmix51Movie },
                { SurroundModeType.PRO_LOGIC_IIMUSIC,     UpmixerMode.Upmix51Stereo },
                { SurroundModeType.NO_SURROUND,           UpmixerMode.UpmixDirect },
            };

        // Reverse: what to fire back when the Arcam reports an upmixer change.
        private static readonly Dictionary<UpmixerMode, SurroundModeType> _upmixerToSurroundMode =
            new Dictionary<UpmixerMode, SurroundModeType>
            {
                { UpmixerMode.Upmix71Effect,     SurroundModeType.DOLBYDIGITALPLUS301 },
                { UpmixerMode.Upmix51EFFECT,     SurroundModeType.PRO_LOGIC_IIGAME },
                { UpmixerMode.Upmix71Neo6Cinema,SurroundModeType.PRO_LOGIC_IIx_MOVIE },
                { UpmixerMode.Upmix71Neo6Music, SurroundModeType.PRO_LOGIC_IIx_MUSIC },
                { UpmixerMode.Upmix51SurroundStereo, SurroundModeType.PRO_LOGIC_IIx_MUSIC },
                { UpmixerMode.Upmix51Movie,     SurroundModeType.PRO_LOGIC_IIMOVIE },
                { UpmixerMode.Upmix51Stereo,    SurroundModeType.PRO_LOGIC_IIMUSIC },
                { UpmixerMode.UpmixDirect,       SurroundModeType.NO_SURROUND },
                { UpmixerMode.Upmix71StereoDirect, SurroundModeType.NO_SURROUND },
                { UpmixerMode.Upmix71Game,      SurroundModeType.PRO_LOGIC_IIGAME },
                { UpmixerMode.Upmix51Game,      SurroundModeType.PRO_LOGIC_IIGAME },
            };

        #region Construction/Destruction

        /// <summary>
        /// IP constructor. _comPort and _simplComPort stay null, which sends Initialize down the
        /// TCP path.
        /// </summary>
        public AVRProtocol(ISerialTransport transport, byte id, string ipAddress, int port, ModelID modelId)
            : base(transport, id)
        {
            _ipAddress = ipAddress;
            _port = port;
            _modelId = modelId;
            transport.Stop(); // Halt polling
        }

        /// <summary>
        /// Same as the IP constructor, with no specific model.
        /// </summary>
        public AVRProtocol(ISerialTransport transport, byte id, string ipAddress, int port)
            : this(transport, id, ipAddress, port, ModelID.NONE) { }

        /// <summary>
        /// COM port constructor. A non-null port makes Initialize forward outgoing driver data to
        /// it.
        /// </summary>
        public AVRProtocol(ISerialTransport transport, byte id, IComPort commPort, ModelID modelId)
            : base(transport, id)
        {
            transport.Stop(); // Halt polling
            _comPort = commPort;
            _modelId = modelId;
        }

        public AVRProtocol(ISerialTransport transport, byte id, IComPort commPort)
            : this(transport, id, commPort, ModelID.NONE) { }

        /// <summary>
        /// SIMPL constructor. The transport itself is cast to SimplTransport, so a transport of any
        /// other type throws InvalidCastException here.
        /// </summary>
        public AVRProtocol(ISerialTransport transport, byte id, ModelID modelId)
            : base(transport, id)
        {
            transport.Stop(); // Halt polling
            _simplComPort = (SimplTransport)transport;
            _modelId = modelId;
        }

        public AVRProtocol(ISerialTransport transport, byte id)
            : this(transport, id, ModelID.NONE) { }
        #endregion

        #region Initialize
        /// <summary>
        /// Order matters here: the base is initialised, the driver object is obtained and
        /// configured, handlers are attached, and only then is the connection opened, so feedback
        /// raised once connected reaches the handlers.
        /// </summary>
        public override void Initialize(object driverData)
        {
            DBG.v("Initialize AV Receiver Protocol");
            base.Initialize(driverData);

            if (_instance == null)
            {
                // The shared IP instance is used only when neither serial port is set and an
                // address exists. Every other combination gets a new AVASeries.
                if (_simplComPort == null && _comPort == null && !string.IsNullOrEmpty(_ipAddress))
                {
                    // Instance controlled by IPAddress
                    _instance = AVASeries.GetInstance(_ipAddress);
                }
                else
                {
                    // Instance controlled by commPort or SimplSerial
                    _instance = new AVASeries();
                }
            }

            // The model is passed on every call, even when the instance was reused.
            _instance.SetModel((ushort)_modelId);

            _instance.ConnectionChanged += _onConnectionChanged;

            _instance.PowerChanged += _onPowerChanged;
            _instance.MuteChanged += _onMuteChanged;
            _instance.VolumeChanged += _onVolumeChanged;
            _instance.InputChanged += _onInputChanged;
            _instance.BassChanged += _onBassChanged;
            _instance.TrebleChanged += _onTrebleChanged;
            _instance.Upmixer2chChanged += _onUpmixer2chChanged;
            _instance.CurrentUpmixerChanged += _onCurrentUpmixerChanged;

            // Volume levels are passed to and from the device without scaling, so the Crestron
            // range is set to 100.
            MaxVolume = 100;

            try
            {
                // Any exception while reading the first configured zone, such as an empty or
                // missing list, leaves _zone2 null.
                _zone2 = AvrZoneData.AvrZone[0];
                DBG.i("Zone 2 present");
            }
            catch (Exception)
            {
                DBG.i("No Zone 2 configured");
                /* No zone2 configured */
            }

            // Both serial fields null means IP control.
            if (_simplComPort == null && _comPort == null)
            {
                // Connection status for this path arrives later through _onConnectionChanged.
                _instance.CreateTCPConnection(_ipAddress, 50000);
            }
            else
            {
                // Outgoing driver data is pushed to the port through the driver's SerialTX event.
                RxOut += _serialRXData;
                _instance.SerialTX += _serialTxData;
                // A serial link has no connect handshake, so the protocol reports itself connected
                // immediately.
                IsConnected = true;
                ConnectionChanged(true);
            }
        }

        /// <summary>
        /// If both ports were set, the SIMPL transport wins. An empty message is not sent on the
        /// SIMPL branch, but the COM branch sends whatever it receives.
        /// </summary>
        private void _serialTxData(object sender, SerialTXEventArgs e)
        {
            // Forwards non-empty outgoing messages to the SIMPL transport or the COM port.
            if (_simplComPort != null && !String.IsNullOrEmpty(e.Message))
            {
                _simplComPort.Send(e.Message, null);
            }
            else if (_comPort != null)
            {
                _comPort.Send(e.Message);
            }
        }

        private void _serialRXData(string message)
        {
        }

        /// <summary>
        /// Passes the driver's TCP link status straight to the base connection state.
        /// </summary>
        private void _onConnectionChanged(object sender, ConnectionStatusEventArgs args)
        {
            _connected = args.Connected;
            ConnectionChanged(_connected);
        }

        /// <summary>
        /// Any nonzero byte counts as on, so 2 also means on.
        /// </summary>
        private void _onPowerChanged(object sender, PowerEventArgs args)
        {
            // Power state arrives as a byte (0 = off, 1 = on); the Crestron Power object
            // wants a C# bool, so coerce explicitly.
            bool on = args.IsOn != 0;
            // Zone 1 goes to the base PowerState. Every other zone number is written to _zone2.
            if (args.Zone == 1)
            {
                FireEvent(AvrStateObjects.PowerState, new Power() { PowerIsOn = on });
            }
            else
            {
                try
                {
                    _zone2.PowerIsOn = on;
                }
                catch
                {
                    DBG.e("Zone2 power feedback - no Zone 2 configured");
                }
            }
        }

        private void _onMuteChanged(object sender, MuteEventArgs args)
        {
            // For zone 1, the cached volume is reused, so a mute event with volume 40 cached fires
            // MuteIsOn true with VolumeIs 40.
            bool muted = args.IsMuted != 0;
            if (args.Zone == 1)
            {
                _zone1Muted = muted;
                FireEvent(AvrStateObjects.MasterVolume, new Volume() { MuteIsOn = _zone1Muted, VolumeIs = _zone1Volume });
            }
            else
            {
                try
                {
                    _zone2.IsMuted = muted;
                }
                catch
                {
                    DBG.e("Zone2 mute feedback - no Zone 2 configured");
                }
            }
        }

        private void _onVolumeChanged(object sender, VolumeEventArgs args)
        {
            if (args.Zone == 1)
            {
                // NativeLevel is stored unscaled and reported with the cached mute state.
                _zone1Volume = args.NativeLevel;
                FireEvent(AvrStateObjects.MasterVolume, new Volume() { MuteIsOn = _zone1Muted, VolumeIs = _zone1Volume });
            }
            else
            {
                try
                {
                    // Zone 2 takes the native level as its percent directly.
                    _zone2.VolumePercent = args.NativeLevel;
                }
                catch
                {
                    DBG.e("Zone2 volume feedback - no Zone 2 configured");
                }
            }
        }

        private void _onInputChanged(object sender, InputEventArgs args)
        {
            // The reverse lookup scans the audio map for every key whose source matches and fires
            // one event per match. A source with no key fires nothing. Only the audio map is
            // searched.
            if (args.Zone == 1)
            {
                foreach (var entry in _audioSourceMap)
                {
                    if (entry.Value == (InputSource)args.Input)
                    {
                        FireEvent(AvrStateObjects.SelectAudio, new AudioInput() { AudioInputIs = entry.Key });
                    }
                }
            }
            else
            {
                // Zone 2 input changes are only logged.
                DBG.d("Zone2 input feedback not yet wired");
            }
        }

        private void _onBassChanged(object sender, BassEventArgs args)
        {
            // Device reports tone in dB*10.
            _bassDb = args.DbX10 / 10.0;
            // For example, DbX10 = -35 gives -3.5 dB, and _dBToPercent gives -3.5 / 12 * 50 + 50 =
            // 35.42, rounded to 35.
            _bassPercent = _dBToPercent(_bassDb);
            FireEvent(AvrStateObjects.AudioSettings, new Audio()
            {
                BassPercentIs = (uint)_bassPercent,
                BassDbIs = _bassDb.ToString(),
                TreblePercentIs = (uint)_treblePercent,
                TrebleDbIs = _trebleDb.ToString(),
            });
        }

        private void _onTrebleChanged(object sender, TrebleEventArgs args)
        {
            _trebleDb = args.DbX10 / 10.0;
            // Same conversion as bass. For example, DbX10 = 60 gives 6 dB, which is 75 percent.
            _treblePercent = _dBToPercent(_trebleDb);
            FireEvent(AvrStateObjects.AudioSettings, new Audio()
            {
                BassPercentIs = (uint)_bassPercent,
                BassDbIs = _bassDb.ToString(),
                TreblePercentIs = (uint)_treblePercent,
                TrebleDbIs = _trebleDb.ToString(),
            });
        }

        // Both upmixer notifications drive the SurroundModeIs feedback.
        private void _onUpmixer2chChanged(object sender, Upmixer2chEventArgs args)
        {
            // The raw mode number is cast to UpmixerMode without a range check. Unknown values are
            // dropped by _fireSurroundMode.
            _fireSurroundMode((UpmixerMode)args.Mode);
        }

        private void _onCurrentUpmixerChanged(object sender, CurrentUpmixerEventArgs args)
        {
            _fireSurroundMode((UpmixerMode)args.Mode);
        }

        /// <summary>
        /// Several Arcam modes collapse onto one Crestron type; for example, Upmix71Game,
        /// Upmix51Game and Upmix51EFFECT all report PRO_LOGIC_IIGAME. The string field carries the
        /// exact Arcam mode name so the UI can tell them apart. Modes missing from the table fire
        /// no event.
        /// </summary>
        private void _fireSurroundMode(UpmixerMode upmixerMode)
        {
            SurroundModeType mode;
            if (_upmixerToSurroundMode.TryGetValue(upmixerMode, out mode))
            {
                FireEvent(AvrStateObjects.SurroundModeIs, new SurroundMode()
                {
                    SurroundModeIs = mode,
                    SurroundModeStringIs = upmixerMode.ToString(),
                });
            }
        }

        #endregion // Initialize

        #region ICommandable

        // Master zone commands target Zone 1.

        public override void Mute()             { _instance.ToggleMute(1); }
        /// <summary>
        /// The second argument is 1 for mute on and 0 for mute off.
        /// </summary>
        public override void MuteOn()           { _instance.SetMute(1, 1); }
        public override void MuteOff()          { _instance.SetMute(1, 0); }
        public override void PowerOn()          { _instance.PowerOn(1); }
        public override void PowerOff()         { _instance.PowerOff(1); }

        /// <summary>
        /// Values above 65535 are truncated by the ushort cast. Both unscaled volume properties are
        /// updated at once, before any device feedback arrives.
        /// </summary>
        public override void SetVolume(uint volume)
        {
            _instance.SetVolume(1, (ushort)volume);
            UnscaledRampingVolumeIs = volume;
            UnscaledVolumeIs = volume;
        }

        public override void PressVolumeUp()    { _instance.IncrementVolume(1); }
        public override void PressVolumeDown()  { _instance.DecrementVolume(1); }

        // No-op on release: volume steps are sent on press.
        public override void ReleaseVolume()    { /*noop*/ }

        #endregion

        #region IAvrAudio

        // Crestron bass/treble are integer percents (50 = 0dB, 0 = -12dB, 100 = +12dB).
        // Convert to dB and call Arcam's SetBassDb/SetTrebleDb directly.
        public override void SetBass(int percent) {  _instance.SetBassDb(_percentTodB(percent)); base.SetBass(percent); }
        /// <summary>
        /// The action is not examined, so every call sends one bass step before deferring to the
        /// base handling.
        /// </summary>
        public override void BassUp(CommandAction action)   { _instance.IncrementBass();   base.BassUp(action);   }
        public override void BassDown(CommandAction action) { _instance.DecrementBass();   base.BassDown(action); }

        /// <summary>
        /// For example, 25 percent becomes (25 - 50) / 50 * 12 = -6 dB before being sent.
        /// </summary>
        public override void SetTreble(int percent) { _instance.SetTrebleDb(_percentTodB(percent)); base.SetTreble(percent); }
        /// <summary>
        /// As with bass, every call steps treble once, whatever the action.
        /// </summary>
        public override void TrebleUp(CommandAction action)   { _instance.IncrementTreble();   base.TrebleUp(action);   }
        public override void TrebleDown(CommandAction action) { _instance.DecrementTreble();   base.TrebleDown(action); }

        // Maps -12dB..+12dB onto 0..100 percent.
        private static int _dBToPercent(double db)
        {
            // Only -12 to +12 dB maps into 0 to 100. Math.Round uses its default midpoint rounding
            // to even, so an exact 50.5 would become 50.
            return (int)Math.Round((db / 12.0 * 50.0) + 50.0);
        }

        #endregion

        #region IAvrSurroundMode

        // Unmapped surround modes are logged and ignored.
        public override void ChangeSurroundMode(SurroundModeType type)
        {
            UpmixerMode mode;
            // Only the seven Crestron modes in _surroundModeToUpmixer can be sent. Each one goes
            // to the 2-channel upmixer setting.
            if (_surroundModeToUpmixer.TryGetValue(type, out mode))
            {
                _instance.SetUpmixerMode2ch((ushort)mode);
            }
            else
            {
                DBG.w("ChangeSurroundMode - no mapping for " + type.ToString());
            }
        }

        // Cycles through the modes by simulating the remote's mode key (IR code 0x20).
        public override void SurroundModeCycle()            { _instance.SimulateIR(0x20); }

        #endregion

        /// <summary>
        /// The integer subtraction happens first and then double arithmetic: 0 gives -12, 50 gives
        /// 0, and 100 gives +12. Percents outside 0 to 100 give values beyond ±12 dB, which are
        /// passed on unchanged.
        /// </summary>
        private static double _percentTodB(int percent) { return ((percent - 50) / 50.0) * 12.0; }

        #region VideoSwitching

        // Maps Crestron video connections to Arcam input sources.
        public override void SetVideoInput(VideoConnections videoConnection)
        {
            // Unmapped connections are logged as errors and no command is sent.
            if (_videoSourceMap.TryGetValue(videoConnection, out var source))
            {
                _instance.SetInput(1, (ushort)source);
            }
            else
            {
                DBG.e("SetVideoInput - unknown connection " + videoConnection.ToString());
            }
        }

        /// <summary>
        /// Only HDMI switcher inputs are mapped. Input 8 is the ARC source, not an eighth HDMI
        /// port.
        /// </summary>
        private static readonly Dictionary<VideoConnections, InputSource> _videoSourceMap = new Dictionary<VideoConnections, InputSource>
        {
            { VideoConnections.HDMISWINPUT1, InputSource.HDMI_01 },
            { VideoConnections.HDMISWINPUT2, InputSource.HDMI_02 },
            { VideoConnections.HDMISWINPUT3, InputSource.HDMI_03 },
            { VideoConnections.HDMISWINPUT4, InputSource.HDMI_04 },
            { VideoConnections.HDMISWINPUT5, InputSource.HDMI_05 },
            { VideoConnections.HDMISWINPUT6, InputSource.HDMI_06 },
            { VideoConnections.HDMISWINPUT7, InputSource.HDMI_07 },
            { VideoConnections.HDMISWINPUT8, InputSource.HDMI_ARC },
        };
        #endregion

        #region AudioSwitching

        // Arcam exposes one global source list; Crestron splits it into audio and video
        // input lists, so each has its own map.
        public override void SetAudioInput(AudioConnections audioConnection)
        {
            // Same lookup pattern as video, for zone 1. It uses the separate audio table, which
            // includes analog, coaxial, USB and virtual sources.
            if (_audioSourceMap.TryGetValue(audioConnection, out var source))
            {
                _instance.SetInput(1, (ushort)source);
            }
            else
            {
                DBG.e("SetAudioInput - unknown connection " + audioConnection.ToString());
            }
        }

        /// <summary>
        /// This table also drives the input feedback search in _onInputChanged, so a source listed
        /// twice would fire twice.
        /// </summary>
        private static readonly Dictionary<AudioConnections, InputSource> _audioSourceMap = new Dictionary<AudioConnections, InputSource>
        {
            { AudioConnections.ANALOG1,         InputSource.Analog },
            { AudioConnections.HDMI1,           InputSource.HDMI_01 },
            { AudioConnections.HDMI2,           InputSource.HDMI_02 },
            { AudioConnections.HDMI3,           InputSource.HDMI_03 },
            { AudioConnections.HDMI4,           InputSource.HDMI_04 },
            { AudioConnections.HDMI5,           InputSource.HDMI_05 },
            { AudioConnections.HDMI6,           InputSource.HDMI_06 },
            { AudioConnections.HDMI7,           InputSource.HDMI_07 },
            { AudioConnections.HDMI8,           InputSource.HDMI_ARC },
            { AudioConnections.DIGITALCOAXIAL1, InputSource.Coaxial_01 },
            { AudioConnections.DIGITALCOAXIAL2, InputSource.Coaxial_02 },
            { AudioConnections.DIGITALCOAXIAL3, InputSource.Coaxial_03 },
            { AudioConnections.DIGITALCOAXIAL4, InputSource.Coaxial_04 },
            { AudioConnections.USB1,            InputSource.USB },
            { AudioConnections.USB2,            InputSource.USB_02 },
            { AudioConnections.USB3,            InputSource.USB_03 },
            { AudioConnections.USB4,            InputSource.USB_04 },
            { AudioConnections.SPARE1,          InputSource.VTUNER },    // virtual VTUNER, enum position 112
            { AudioConnections.SPARE2,          InputSource.Spotify },   // virtual Spotify, enum position 113
        };
        #endregion

        #region IClientDevice - Zone2 overrides

        // Zone2 volume down.
        public override bool OverrideZoneDecrementVolume(CommonCommandGroupType zone)
        {
            // The zone argument is ignored. These overrides always address Arcam zone 2 and return
            // true so the base class does nothing further.
            _instance.DecrementVolume(2);
            return true;
        }

        public override bool OverrideZoneIncrementVolume(CommonCommandGroupType zone)
        {
            _instance.IncrementVolume(2);
            return true;
        }

        // Zone2 mute toggle
        public override bool OverrideZoneMute(CommonCommandGroupType zone)
        {
            _instance.ToggleMute(2);
            return true;
        }

        public override bool OverrideZoneMuteOn(CommonCommandGroupType zone)
        {
            _instance.SetMute(2, 1);
            return true;
        }

        public override bool OverrideZoneMuteOff(CommonCommandGroupType zone)
        {
            _instance.SetMute(2, 0);
            return true;
        }

        public override bool OverrideZonePowerToggle(CommonCommandGroupType zone)
        {
            _instance.PowerToggle(2);
            return true;
        }

        public override bool OverrideZonePowerOn(CommonCommandGroupType zone)
        {
            _instance.PowerOn(2);
            return true;
        }

        public override bool OverrideZonePowerOff(CommonCommandGroupType zone)
        {
            _instance.PowerOff(2);
            return true;
        }

        public override bool OverrideZoneSetVideoInputSource(CommonCommandGroupType zone, VideoConnections input)
        {
            // An unmapped input sends nothing but still returns true, so the base class does not
            // handle it either.
            if (_videoSourceMap.TryGetValue(input, out var source))
            {
                _instance.SetInput(2, (ushort)source);
            }
            return true;
        }

        public override bool OverrideZoneSetAudioInputSource(CommonCommandGroupType zone, AudioConnections input)
        {
            if (_audioSourceMap.TryGetValue(input, out var source))
            {
                _instance.SetInput(2, (ushort)source);
            }
            return true;
        }

        public override bool OverrideZoneSetVolume(CommonCommandGroupType zone, uint volume)
        {
            // Same ushort truncation as the zone 1 SetVolume, with no cached-value updates.
            _instance.SetVolume(2, (ushort)volume);
            return true;
        }

        public override bool OverrideZoneVolumeDown(CommonCommandGroupType zone, CommandAction action)
        {
            // Only a press sends a step. Release and any other action still return true and do
            // nothing.
            if (action == CommandAction.Press)
                _instance.DecrementVolume(2);
            return true;
        }

        public override bool OverrideZoneVolumeUp(CommonCommandGroupType zone, CommandAction action)
        {
            if (action == CommandAction.Press)
                _instance.IncrementVolume(2);
            return true;
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// The driver object is disposed before the base cleanup.
        /// </summary>
        public override void Dispose()
        {
            DBG.d("Dispose()");

            if (_instance != null)
            {
                _instance.Dispose();
            }
            base.Dispose();
        }

        #endregion

        /// <summary>
        /// One static logger for the class, named after the full type name.
        /// </summary>
        protected static readonly Debug DBG = new Debug(typeof(AVRProtocol).FullName);
    }
}
