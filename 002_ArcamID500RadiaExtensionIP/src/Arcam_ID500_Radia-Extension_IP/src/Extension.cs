/*
 * Links a Crestron Home extension tile to an Arcam AV library object. Initialize creates the
 * protocol and transport, gets the shared AVASeries object for the device IP, subscribes to its
 * config, now-playing, playback, Bluetooth, input and connection events, opens the TCP connection
 * and then binds the UI. OnUICreated stores the named layout items and sets _uiCreated. OnUIBound
 * wires the buttons once, sets _uiBound, commits and polls the current state. Library events
 * update cached strings, and helper methods copy them into the text displays, committing only once
 * bound. Programmable operations pass room EQ and lip sync settings to the library.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron;
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.SimplSharp;
using Janus.Crestron.Arcam.AVA_AVP;
using Crestron.RAD.Common;
using Janus.CrestronHome;
using Janus.ExtensionUI;
using Newtonsoft.Json;
using Janus.Crestron.Common;
using Janus.Debug;

namespace ExtensionSolution
{
    public abstract class Extension : EUIExtensionDevice, ITcp, ISerial, IDisposable
	{

		#region Protected Properties

        /// <summary>
        /// Shared library object returned by AVASeries.GetInstance for the IP string; it stays null
        /// until Initialize runs, and every device call and event subscription goes through it.
        /// </summary>
        protected internal AVASeries _instance = null;

        protected internal IUIItemInfo _item;
		/// <summary>
		/// LoadTranslation replaces this whole dictionary rather than merging into it.
		/// </summary>
		protected internal Dictionary<string, string> _translations = new Dictionary<string, string>();

        /// <summary>
        /// _uiCreated is set in OnUICreated and _uiBound in OnUIBound; display updates before
        /// binding change the items but skip Commit.
        /// </summary>
        private bool _uiCreated = false;
        private bool _uiBound = false;
        static protected readonly Debug DBG = new Debug(typeof(Extension).FullName);

        protected string _resourceSubdir;
        /// <summary>
        /// Goes from 0 to 1 in SignalUiReload when a new XML arrives after the UI exists.
        /// </summary>
        private int _uiReloadState = 0;
        private string _importedXml = "";

        // Home page / now playing layout items
        private EUIDefinition     _ui;
        private EUILayout         _homePage;
        private EUITextDisplay    _nowPlayingDisplay;
        private EUITextDisplay    _btDisplay;
        private EUIDPad           _navDPad;
        private EUIButton         _backButton;
        private EUIButton         _menuButton;
        private EUIButton         _infoButton;
        private EUIButton         _skipBackButton;
        private EUIButton         _skipForwardButton;

        // Cached now-playing / source state
        private string _nowPlayingTrack  = "";
        private string _nowPlayingArtist = "";
        private string _nowPlayingAlbum  = "";
        private string _netPlaybackStatusText = "";
        private bool   _isNetworkStreaming  = false;
        private bool   _isBluetooth         = false;
        /// <summary>
        /// Set on the first OnUIBound so button handlers are attached only once, even when
        /// OnUIBound runs again from Initialize.
        /// </summary>
        private bool   _layoutWired         = false;
        private string _btStatusText        = "";

		#endregion

		#region Constructor

		public Extension()
		{

		}

        #endregion

        /// <summary>
        /// Explicit ITcp implementation that passes through the base driver's Port.
        /// </summary>
        int ITcp.Port
        {
            get { return base.Port; }
        }

		public void Initialize(IPAddress ipAddress, int port)
		{
			this.ConnectionTransport = new GenericTransport();
			ExtensionProtocol protocol = new ExtensionProtocol(this.ConnectionTransport, this.Id);
            this.DeviceProtocol = protocol;
            this.DeviceProtocol.Initialize(this.DriverData);

			string ipAddressString = ipAddress.ToString();

			if(_instance == null){ //This is a safety check in case I ever have to make the instance not static.
				_instance = AVASeries.GetInstance(ipAddressString);
			}

            // Removing the handler before adding it keeps at most one subscription if Initialize
            // runs more than once on the same object; the same pattern is used for the library
            // events below.
            _instance.ExtensionConfigChangedNotifier.ExtensionConfigChanged -= _onExtensionConfigChanged;
            _instance.ExtensionConfigChangedNotifier.ExtensionConfigChanged += _onExtensionConfigChanged;

			protocol.UserAttributeChanged += onUserAttributeChanged;

            //Kick off the connection now that we have all of the configuration values.
			_instance.CreateTCPConnection(ipAddressString, 50000);

            // Wire now-playing / source events from the library into the home page display
            _instance.NowPlayingChanged            -= _onNowPlayingChanged;
            _instance.NowPlayingChanged            += _onNowPlayingChanged;
            _instance.NetPlaybackStatusChanged     -= _onNetPlaybackStatusChanged;
            _instance.NetPlaybackStatusChanged     += _onNetPlaybackStatusChanged;
            _instance.BluetoothChanged             -= _onBluetoothChanged;
            _instance.BluetoothChanged             += _onBluetoothChanged;
            _instance.InputChanged                 -= _onInputChanged;
            _instance.InputChanged                 += _onInputChanged;
            _instance.ConnectionChanged            -= _onConnectionChanged;
            _instance.ConnectionChanged            += _onConnectionChanged;

            // If the UI already exists, OnUIBound is called directly to re-apply the tile and
            // layout and poll fresh state; otherwise BindToUI starts the normal create-then-bind
            // sequence.
            if (_uiCreated)
            {
                this.OnUIBound(_ui);
            }
            else
            {
                this.BindToUI();
            }
		}

        public void ConsoleCommand(string cmd)
        {
            // Example: "debug level 3" splits into ["debug","level","3"], and the whole array goes
            // to Debug. The check is case-insensitive and matches any first token that contains
            // "debug". An empty command gives [""] and is ignored.
            String[] splitCmd = cmd.Split(' ');

            if (splitCmd[0].ToLower().Contains("debug"))
            {
                Debug.ConsoleCommand(splitCmd);
            }
        }

        protected bool SetConnectionStatus()
        {
            // Copies the library's connection flag into the driver's Connected property and
            // returns the same value to the caller.
            Connected = _instance.Connected;
            return _instance.Connected;
        }

        private void _onConnectionChanged(object sender, ConnectionStatusEventArgs args)
        {
            SetConnectionStatus();
        }

        public void SetItem(IUIItemInfo item)
        {
            _item = item;
        }

        public void LoadTranslation(string translation)
        {
            try
            {   
                // If the JSON is malformed, the exception is caught and logged, and the previous
                // dictionary stays in place because the assignment never happens.
                _translations = JsonConvert.DeserializeObject<Dictionary<string, string>>(translation);
                this.RaiseLanguageTranslationsChangedEvent();
            }
            catch (Exception ex)
            {
                DBG.e($"loadTranslation : {ex}");
            }
        }

        public void LoadXml(string xml)
        {
            // Cache the XML — _ui may not be created yet if LoadXml fires before OnUICreated.
            _importedXml = xml;

            // Before the UI is created, the XML is only cached. Afterwards it also marks a reload
            // and tells the platform the UI definition changed.
            if (_uiCreated)
            {
                SignalUiReload();
                this.RaiseUiDefinitionChangedEvent();
            }
        }

        /// <summary>
        /// Marks a pending UI reload by advancing _uiReloadState from 0 to 1.
        /// </summary>
        protected void SignalUiReload()
        {
            DBG.v($" SignalUiReload {_uiReloadState}");
            // The check only moves the state from 0 to 1, so repeated reload signals leave it at
            // 1.
            if (_uiReloadState == 0)
            {
                _uiReloadState = 1;
            }
        }

        private void _onExtensionConfigChanged (object sender, ExtensionConfigChangedArgs args)
        {
            // Matching is case-sensitive; change types other than "XML" and "Translations" are
            // ignored.
            switch(args.ChangeType)
            {
                case "XML" :
                    LoadXml(args.Content);
                    break;

                case "Translations":
                    LoadTranslation(args.Content);
                    break;
            }
        }


        protected override void OnUICreated (EUIDefinition ui)
        {
            _ui                = ui;
            // Items are looked up by name with "as", so a missing or wrongly typed entry becomes
            // null rather than throwing; the two text-display updaters check for that.
            _homePage          = ui["HomePage"]          as EUILayout;
            _nowPlayingDisplay = ui["NowPlayingDisplay"]  as EUITextDisplay;
            _btDisplay         = ui["BtDisplay"]          as EUITextDisplay;
            _navDPad           = ui["NavDPad"]            as EUIDPad;
            _backButton        = ui["BackButton"]         as EUIButton;
            _menuButton        = ui["MenuButton"]         as EUIButton;
            _infoButton        = ui["InfoButton"]         as EUIButton;
            _skipBackButton    = ui["SkipBackButton"]     as EUIButton;
            _skipForwardButton = ui["SkipForwardButton"]  as EUIButton;
            _uiCreated         = true;

            SetConnectionStatus();
        }

        protected override void OnUIBound (EUIDefinition ui)
        {
            DBG.d($"OnUIBound");
            // Tile and layout are set before _uiBound and Commit, so this first Commit pushes them
            // together; the polls that follow trigger events whose updates then commit on their
            // own.
            _setTileProperties();
            _setLayoutProperties();
            _uiBound = true;
            Commit();

            // Fetch current state immediately so display is populated on first connect
            _instance.PollNowPlaying(1);
            _instance.PollNetPlaybackStatus();
            _instance.PollBluetoothStatus();
            _instance.PollInput(1);
        }

        private void _setTileProperties()
        {
            // Skips the work if the UI definition has not been stored yet.
            if (!_uiCreated) return;
            _ui.Tile.Icon   = "icFineTuneRegular";
            _ui.Tile.Status = "";
        }

        private void _setLayoutProperties()
        {
            if (_layoutWired) return;
            // The flag is set before wiring, so any later call returns at once and no handler is
            // attached twice.
            _layoutWired = true;
            // Each pad direction and button sends one fixed code through SimulateIR; the button
            // labels are then cleared to empty text.
            _navDPad.ButtonPadUp   .OnCommand += (sender, e) => { _instance.SimulateIR(86);   };
            _navDPad.ButtonPadDown .OnCommand += (sender, e) => { _instance.SimulateIR(102);  };
            _navDPad.ButtonPadLeft .OnCommand += (sender, e) => { _instance.SimulateIR(81);   };
            _navDPad.ButtonPadRight.OnCommand += (sender, e) => { _instance.SimulateIR(80);   };
            _navDPad.ButtonPadCenter.OnCommand += (sender, e) => { _instance.SimulateIR(39);  };
            _backButton       .Action  .OnCommand += (sender, e) => { _instance.SimulateIR(51);  };
            _menuButton       .Action  .OnCommand += (sender, e) => { _instance.SimulateIR(82);  };
            _infoButton       .Action  .OnCommand += (sender, e) => { _instance.SimulateIR(55);  };
            _skipBackButton   .Action  .OnCommand += (sender, e) => { _instance.SimulateIR(33);  };
            _skipForwardButton.Action  .OnCommand += (sender, e) => { _instance.SimulateIR(11);  };
            _backButton.Label        = "";
            _menuButton.Label        = "";
            _infoButton.Label        = "";
            _skipBackButton.Label    = "";
            _skipForwardButton.Label = "";
        }

        private void _onNowPlayingChanged(object sender, NowPlayingEventArgs args)
        {
            _nowPlayingTrack  = args.Track;
            _nowPlayingArtist = args.Artist;
            _nowPlayingAlbum  = args.Album;
            _updateNowPlayingDisplay();
            // The Bluetooth display also shows the track title, so it is refreshed here as well as
            // on Bluetooth status changes.
            _updateBtDisplay();
        }

        private void _onNetPlaybackStatusChanged(object sender, NetPlaybackStatusEventArgs args)
        {
            // Playing takes precedence over Paused. For example, IsPlaying=0 and IsPaused=1 gives
            // "Paused", and both zero gives an empty status line.
            _netPlaybackStatusText = args.IsPlaying != 0 ? "Playing" : args.IsPaused != 0 ? "Paused" : "";
            _updateNowPlayingDisplay();
        }

        private void _onBluetoothChanged(object sender, BluetoothEventArgs args)
        {
            _btStatusText = args.StatusText;
            _updateBtDisplay();
        }

        private void _onInputChanged(object sender, InputEventArgs args)
        {
            // Only zone 1 input changes drive the visibility of the displays; nonzero flags count
            // as true.
            if (args.Zone != 1) return;
            _isNetworkStreaming = args.IsNetworkStreaming != 0;
            _isBluetooth        = args.IsBluetooth != 0;
            _updateSourceVisibility();
        }

        private void _updateNowPlayingDisplay()
        {
            if (_nowPlayingDisplay == null) return;
            string combined = _nowPlayingArtist;
            if (!string.IsNullOrEmpty(_nowPlayingAlbum))
                combined = string.IsNullOrEmpty(combined) ? _nowPlayingAlbum : $"{combined} - {_nowPlayingAlbum}";
            _nowPlayingDisplay.Line1Label = string.IsNullOrEmpty(_nowPlayingTrack) ? "-" : _nowPlayingTrack;
            _nowPlayingDisplay.Line2Label = combined;
            _nowPlayingDisplay.Line3Label = _netPlaybackStatusText;
            if (_uiBound) Commit();
        }

        private void _updateBtDisplay()
        {
            if (_btDisplay == null) return;
            _btDisplay.Line1Label = _btStatusText;
            _btDisplay.Line2Label = string.IsNullOrEmpty(_nowPlayingTrack) ? "-" : _nowPlayingTrack;
            if (_uiBound) Commit();
        }

        private void _updateSourceVisibility()
        {
            if (!_uiCreated) return;
            // A network-streaming source shows the now-playing display, and a Bluetooth source
            // shows the Bluetooth display; when neither flag is set, both are hidden.
            _nowPlayingDisplay.Visible = (EUIAttributeBool)_isNetworkStreaming;
            _btDisplay.Visible         = (EUIAttributeBool)_isBluetooth;
            if (_uiBound) Commit();
        }

		private void onUserAttributeChanged(object sender, UserAttributesEventArgs e){
			DBG.v(" onUserAttributeChanged - attributeID : " + e.attributeID);

			// Every attribute ID reaches the default branch, so each change is only logged.
			switch(e.attributeID){

				default:
					DBG.v(" onUserAttributeChanged - attributeID : " + e.attributeID + ", Not handled");
					break;
			}
		}

        /// <summary>
        /// Room EQ takes 0 for off or a slot number from 1 to 3; lip sync takes a delay in
        /// milliseconds.
        /// </summary>
        [ProgrammableOperationAttribute] public void RoomEqOff()  { _instance.SetRoomEq(0); }
        [ProgrammableOperationAttribute] public void RoomEqSlot1(){ _instance.SetRoomEq(1); }
        [ProgrammableOperationAttribute] public void RoomEqSlot2(){ _instance.SetRoomEq(2); }
        [ProgrammableOperationAttribute] public void RoomEqSlot3(){ _instance.SetRoomEq(3); }
        [ProgrammableOperationAttribute] public void LipSyncOff()  { _instance.SetLipSyncMs(0);   }
        [ProgrammableOperationAttribute] public void LipSync40ms() { _instance.SetLipSyncMs(40);  }
        [ProgrammableOperationAttribute] public void LipSync80ms() { _instance.SetLipSyncMs(80);  }
        [ProgrammableOperationAttribute] public void LipSync120ms(){ _instance.SetLipSyncMs(120); }

        public override void Dispose()
        {
            DBG.d($" Dispose()");

            // The handlers are removed before the library object is disposed, so no library event
            // calls back into this extension afterwards.
            _instance.NowPlayingChanged        -= _onNowPlayingChanged;
            _instance.NetPlaybackStatusChanged -= _onNetPlaybackStatusChanged;
            _instance.BluetoothChanged         -= _onBluetoothChanged;
            _instance.InputChanged             -= _onInputChanged;
            _instance.ConnectionChanged        -= _onConnectionChanged;

            _instance.Dispose();
            base.Dispose();
        }

    }

}
