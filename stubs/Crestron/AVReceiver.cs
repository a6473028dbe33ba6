// Stand-in for Crestron's SDK (Crestron.RAD.DeviceTypes.RADAVReceiver): only the types and members the receiver driver uses.
using System;
using System.Collections.Generic;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Transports;

namespace Crestron.RAD.DeviceTypes.RADAVReceiver
{
    public enum AvrStateObjects
    {
        Connection,
        PowerState,
        MasterVolume,
        SelectAudio,
        AudioSettings,
        SurroundModeIs
    }

    public enum SurroundModeType
    {
        DOLBYDIGITALPLUS301,
        PRO_LOGIC_IIGAME,
        PRO_LOGIC_IIx_MOVIE,
        PRO_LOGIC_IIx_MUSIC,
        PRO_LOGIC_IIMOVIE,
        PRO_LOGIC_IIMUSIC,
        NO_SURROUND
    }

    public enum AudioConnections
    {
        ANALOG1,
        HDMI1, HDMI2, HDMI3, HDMI4, HDMI5, HDMI6, HDMI7, HDMI8,
        DIGITALCOAXIAL1, DIGITALCOAXIAL2, DIGITALCOAXIAL3, DIGITALCOAXIAL4,
        USB1, USB2, USB3, USB4,
        SPARE1, SPARE2
    }

    public enum VideoConnections
    {
        HDMISWINPUT1, HDMISWINPUT2, HDMISWINPUT3, HDMISWINPUT4,
        HDMISWINPUT5, HDMISWINPUT6, HDMISWINPUT7, HDMISWINPUT8
    }

    public enum CommonCommandGroupType
    {
    }

    public class Power
    {
        public bool PowerIsOn { get; set; }
    }

    public class Volume
    {
        public bool MuteIsOn { get; set; }
        public uint VolumeIs { get; set; }
    }

    public class AudioInput
    {
        public AudioConnections AudioInputIs { get; set; }
    }

    public class Audio
    {
        public uint BassPercentIs { get; set; }
        public string BassDbIs { get; set; }
        public uint TreblePercentIs { get; set; }
        public string TrebleDbIs { get; set; }
    }

    public class SurroundMode
    {
        public SurroundModeType SurroundModeIs { get; set; }
        public string SurroundModeStringIs { get; set; }
    }

    // A zone beside the main one; the host reads its state from here.
    public class AAvrZone
    {
        private bool _powerIsOn;
        private bool _isMuted;
        private uint _volumePercent;

        public event Action<AAvrZone> Changed;

        public bool PowerIsOn { get { return _powerIsOn; } set { _powerIsOn = value; Changed?.Invoke(this); } }
        public bool IsMuted { get { return _isMuted; } set { _isMuted = value; Changed?.Invoke(this); } }
        public uint VolumePercent { get { return _volumePercent; } set { _volumePercent = value; Changed?.Invoke(this); } }
    }

    public class AvrZoneData
    {
        public List<AAvrZone> AvrZone { get; set; }
    }

    public abstract class ABasicAVReceiver : ABaseDriver
    {
        public event Action<AvrStateObjects, object> StateChanged;

        protected void ProtocolStateChange(AvrStateObjects state, object value)
        {
            StateChanged?.Invoke(state, value);
        }
    }

    public abstract class AAVReceiverProtocol : ABaseDriverProtocol
    {
        protected AAVReceiverProtocol(ISerialTransport transport, byte id) : base(transport, id)
        {
        }

        public event Action<AvrStateObjects, object> StateChange;
        public event Action<string> RxOut;

        public AvrZoneData AvrZoneData { get; private set; }
        public uint MaxVolume { get; set; }
        public bool IsConnected { get; set; }
        public uint UnscaledVolumeIs { get; set; }
        public uint UnscaledRampingVolumeIs { get; set; }

        public override void Initialize(object driverData)
        {
            AvrZoneData = (driverData as DriverData)?.AvrZoneData;
        }

        protected void ConnectionChanged(bool connection)
        {
            IsConnected = connection;
            FireEvent(AvrStateObjects.Connection, connection);
        }

        protected void FireEvent(AvrStateObjects state, object value)
        {
            StateChange?.Invoke(state, value);
        }

        /// <summary>
        /// These bodies are empty in this stub and the zone overrides return false; in the SDK the
        /// base class sends the matching command from the driver's data, so a driver relying on the
        /// base behaviour sends nothing here.
        /// </summary>
        public virtual void PowerOn() { }
        public virtual void PowerOff() { }
        public virtual void Mute() { }
        public virtual void MuteOn() { }
        public virtual void MuteOff() { }
        public virtual void SetVolume(uint volume) { }
        public virtual void PressVolumeUp() { }
        public virtual void PressVolumeDown() { }
        public virtual void ReleaseVolume() { }
        public virtual void SetBass(int percent) { }
        public virtual void BassUp(CommandAction action) { }
        public virtual void BassDown(CommandAction action) { }
        public virtual void SetTreble(int percent) { }
        public virtual void TrebleUp(CommandAction action) { }
        public virtual void TrebleDown(CommandAction action) { }
        public virtual void ChangeSurroundMode(SurroundModeType type) { }
        public virtual void SurroundModeCycle() { }
        public virtual void SetVideoInput(VideoConnections videoConnection) { }
        public virtual void SetAudioInput(AudioConnections audioConnection) { }
        public virtual bool OverrideZonePowerOn(CommonCommandGroupType zone) { return false; }
        public virtual bool OverrideZonePowerOff(CommonCommandGroupType zone) { return false; }
        public virtual bool OverrideZonePowerToggle(CommonCommandGroupType zone) { return false; }
        public virtual bool OverrideZoneMute(CommonCommandGroupType zone) { return false; }
        public virtual bool OverrideZoneMuteOn(CommonCommandGroupType zone) { return false; }
        public virtual bool OverrideZoneMuteOff(CommonCommandGroupType zone) { return false; }
        public virtual bool OverrideZoneSetVolume(CommonCommandGroupType zone, uint volume) { return false; }
        public virtual bool OverrideZoneIncrementVolume(CommonCommandGroupType zone) { return false; }
        public virtual bool OverrideZoneDecrementVolume(CommonCommandGroupType zone) { return false; }
        public virtual bool OverrideZoneVolumeUp(CommonCommandGroupType zone, CommandAction action) { return false; }
        public virtual bool OverrideZoneVolumeDown(CommonCommandGroupType zone, CommandAction action) { return false; }
        public virtual bool OverrideZoneSetAudioInputSource(CommonCommandGroupType zone, AudioConnections input) { return false; }
        public virtual bool OverrideZoneSetVideoInputSource(CommonCommandGroupType zone, VideoConnections input) { return false; }
    }
}
