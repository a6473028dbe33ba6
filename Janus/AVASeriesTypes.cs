/*
 * Defines the value sets and event payloads the Arcam receiver code hands to its listeners.
 * Zone-scoped arguments derive from ZoneEventArgs, so one handler shape covers power, mute, volume
 * and input. Tone and upmixer arguments share a base class and differ only by type. On/off flags
 * travel as bytes, not bools. ExtensionConfigChangedNotifier is the only type with behaviour: it
 * forwards a change type and its content to its subscribers.
 */
using System;

namespace Janus.Crestron.Arcam.AVA_AVP
{
    public enum ModelID : ushort
    {
        /// <summary>
        /// This is the only member, so its value is 0, which is also the default of any ModelID
        /// field.
        /// </summary>
        NONE
    }

    public enum UpmixerMode : byte
    {
        /// <summary>
        /// Members take consecutive values from 0: UpmixDirect is 0 and Upmix71Neo6Music is 10.
        /// Inserting a member shifts every later value.
        /// </summary>
        UpmixDirect,
        Upmix51Stereo,
        Upmix51Movie,
        Upmix51EFFECT,
        Upmix51Game,
        Upmix51SurroundStereo,
        Upmix71StereoDirect,
        Upmix71Effect,
        Upmix71Game,
        Upmix71Neo6Cinema,
        Upmix71Neo6Music
    }

    public enum InputSource : byte
    {
        /// <summary>
        /// Numbering starts at 1 and the following names count up from it: HDMI_01 is 2, HDMI_ARC
        /// 9, Coaxial_01 10, USB 14 and Bluetooth 18. VTUNER and Spotify are pinned to 112 and 113.
        /// </summary>
        Analog = 1,
        HDMI_01, HDMI_02, HDMI_03, HDMI_04, HDMI_05, HDMI_06, HDMI_07, HDMI_ARC,
        Coaxial_01, Coaxial_02, Coaxial_03, Coaxial_04,
        USB, USB_02, USB_03, USB_04,
        Bluetooth,
        VTUNER = 112,
        Spotify = 113
    }

    public class ConnectionStatusEventArgs : EventArgs
    {
        public bool Connected { get; set; }
    }

    public class ZoneEventArgs : EventArgs
    {
        public byte Zone { get; set; }
    }

    public class PowerEventArgs : ZoneEventArgs
    {
        public byte IsOn { get; set; }
    }

    public class MuteEventArgs : ZoneEventArgs
    {
        public byte IsMuted { get; set; }
    }

    public class VolumeEventArgs : ZoneEventArgs
    {
        public ushort NativeLevel { get; set; }
    }

    public class InputEventArgs : ZoneEventArgs
    {
        public ushort Input { get; set; }
        public byte IsNetworkStreaming { get; set; }
        public byte IsBluetooth { get; set; }
    }

    public class ToneEventArgs : EventArgs
    {
        public int DbX10 { get; set; }
    }

    /// <summary>
    /// It adds no members, here or in TrebleEventArgs, so handlers tell bass from treble only by
    /// the argument type.
    /// </summary>
    public class BassEventArgs : ToneEventArgs
    {
    }

    public class TrebleEventArgs : ToneEventArgs
    {
    }

    public class UpmixerEventArgs : EventArgs
    {
        public ushort Mode { get; set; }
    }

    public class Upmixer2chEventArgs : UpmixerEventArgs
    {
    }

    public class CurrentUpmixerEventArgs : UpmixerEventArgs
    {
    }

    public class SerialTXEventArgs : EventArgs
    {
        public string Message { get; set; }
    }

    public class NowPlayingEventArgs : EventArgs
    {
        public string Track { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
    }

    public class NetPlaybackStatusEventArgs : EventArgs
    {
        public byte IsPlaying { get; set; }
        public byte IsPaused { get; set; }
    }

    public class BluetoothEventArgs : EventArgs
    {
        public string StatusText { get; set; }
    }

    public class UserAttributesEventArgs : EventArgs
    {
        public string attributeID;
        public string stringAttributeValue;
        public bool boolAttributeValue;
        public ushort intAttributeValue;
    }

    public class ExtensionConfigChangedArgs : EventArgs
    {
        public string ChangeType { get; set; }
        public string Content { get; set; }
    }

    // Hands the extension the translations ("Translations", JSON) or UI XML ("XML") that its configuration delivers.
    public class ExtensionConfigChangedNotifier
    {
        public event EventHandler<ExtensionConfigChangedArgs> ExtensionConfigChanged;

        public void Notify(string changeType, string content)
        {
            // With no subscriber the null-conditional call does nothing, so a change raised before
            // anyone subscribes is dropped.
            ExtensionConfigChanged?.Invoke(this, new ExtensionConfigChangedArgs { ChangeType = changeType, Content = content });
        }
    }
}
