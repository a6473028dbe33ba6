/*
 * Tests the extension driver against a simulated Arcam unit on a loopback address of its own. Each
 * test builds a fresh unit and extension, records every PropertyChanged pair in a queue, and
 * captures console output in a StringWriter. The constructor blocks until the Bluetooth display
 * reports "Not connected", so every test starts after the UI has been committed. Assertions read
 * the latest value of a key from the queue, or search the captured console for sent frames and log
 * lines.
 */
using System.Collections.Concurrent;
using System.Reflection;
using ArcamDevice;
using Janus.Crestron.Arcam.AVA_AVP;
using Janus.Crestron.Arcam.Radia;
using Xunit;

namespace Tests
{
    public class ExtensionTests : IDisposable
    {
        private readonly string _address = Wait.NextAddress();
        private readonly ArcamUnit _unit;
        private readonly Extension_Arcam_Radia_IP _extension = new();
        /// <summary>
        /// Concurrent because the driver raises PropertyChanged on its own threads while the test
        /// thread reads. The full history is kept so tests can count commits of one key.
        /// </summary>
        private readonly ConcurrentQueue<KeyValuePair<string, object>> _properties = new();
        private readonly StringWriter _output = new();
        /// <summary>
        /// Console.SetOut is process-wide, so the original writer is kept for Dispose to restore.
        /// </summary>
        private readonly TextWriter _console = Console.Out;

        public ExtensionTests()
        {
            // Redirected before Initialize so startup logging is captured too.
            Console.SetOut(_output);
            _unit = new ArcamUnit(_address);
            _unit.Start();
            // Subscribed before Initialize so the first commit is not missed.
            _extension.PropertyChanged += (key, value) => _properties.Enqueue(new(key, value));
            _extension.Initialize(new Crestron.SimplSharp.IPAddress(_address), 50000);
            Wait.Until(() => Property("BtDisplay.Line1Label") is "Not connected");
        }

        /// <summary>
        /// For a key never committed, LastOrDefault yields a default pair whose Value is null, so
        /// this returns null rather than throwing.
        /// </summary>
        private object? Property(string key) => _properties.LastOrDefault(property => property.Key == key).Value;
        private AVASeries Instance => AVASeries.GetInstance(_address);
        /// <summary>
        /// Reads the private field through reflection on ExtensionSolution.Extension; the
        /// null-forgiving operators mean a missing field throws here.
        /// </summary>
        private Dictionary<string, string> Translations =>
            (Dictionary<string, string>)typeof(ExtensionSolution.Extension).GetField("_translations", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_extension)!;

        public void Dispose()
        {
            Console.SetOut(_console);
            // The debug level is set through a static command, so it is reset to "w" for the next
            // test, which may expect that level.
            Janus.Debug.Debug.ConsoleCommand(new[] { "debug", "w" });
            _extension.Dispose();
            _unit.Stop();
        }

        [Fact]
        public void Connect_BuildsAndBindsTheUI()
        {
            Assert.Equal(true, Property("Connected"));
            Assert.Equal("icFineTuneRegular", Property("Tile.Icon"));
            Assert.Equal("Not connected", Property("BtDisplay.Line1Label"));
        }

        [Fact]
        public void Displays_ShowWhatPlays_AndFollowTheInput()
        {
            _unit.Type("track Song");
            _unit.Type("artist Band");
            _unit.Type("album Record");
            _unit.Type("playback 3");
            Wait.Until(() => "Band - Record".Equals(Property("NowPlayingDisplay.Line2Label")) && "Paused".Equals(Property("NowPlayingDisplay.Line3Label")));
            Assert.Equal("Song", Property("NowPlayingDisplay.Line1Label"));
            _unit.Type("bluetooth 2");
            Wait.Until(() => "Playing SBC".Equals(Property("BtDisplay.Line1Label")) && "Song".Equals(Property("BtDisplay.Line2Label")));
            _unit.Type("source " + (byte)InputSource.Spotify);
            Wait.Until(() => true.Equals(Property("NowPlayingDisplay.Visible")) && false.Equals(Property("BtDisplay.Visible")));
            _unit.Type("source " + (byte)InputSource.Bluetooth);
            Wait.Until(() => false.Equals(Property("NowPlayingDisplay.Visible")) && true.Equals(Property("BtDisplay.Visible")));
        }

        [Fact]
        public void InputChangeInZone2_ChangesNoVisibility()
        {
            // Commits already made are counted so the wait below can detect a new one.
            int commits = _properties.Count(property => property.Key == "NowPlayingDisplay.Visible");
            // Zone 2 is put on Spotify, then zone 1 on HDMI 2; no commit may ever make the
            // now-playing display visible, so only zone 1's input decides it.
            Instance.SetInput(2, (byte)InputSource.Spotify);
            _unit.Type("source " + (byte)InputSource.HDMI_02);
            Wait.Until(() => _properties.Count(property => property.Key == "NowPlayingDisplay.Visible") > commits);
            Assert.DoesNotContain(_properties, property => property.Key == "NowPlayingDisplay.Visible" && true.Equals(property.Value));
        }

        [Fact]
        public void DPadAndButtons_SendTheirRemoteKeys()
        {
            string[] commands = { "NavDPad.Up", "NavDPad.Down", "NavDPad.Left", "NavDPad.Right", "NavDPad.Center", "BackButton", "MenuButton", "InfoButton", "SkipBackButton", "SkipForwardButton" };
            Array.ForEach(commands, _extension.DoCommand);
            // The ten commands map in order to the ten key codes; each must appear in the output
            // as a command 08 frame with data 10 and that key.
            Wait.Until(() => "56 66 51 50 27 33 52 37 21 0B".Split(' ').All(key => _output.ToString().Contains("command 08 data 10-" + key)));
        }

        [Fact]
        public void ProgrammableOperations_ChangeRoomEqAndLipSync()
        {
            _extension.RoomEqSlot2();
            _extension.LipSync120ms();
            // Slot 2 sets the room EQ byte to 2, and 120 ms sets the lip sync byte to 24.
            Wait.Until(() => _unit.State(1, 0x37)[0] == 2 && _unit.State(1, 0x40)[0] == 24);
            _extension.RoomEqOff();
            _extension.LipSyncOff();
            Wait.Until(() => _unit.State(1, 0x37)[0] == 0 && _unit.State(1, 0x40)[0] == 0);
        }

        [Fact]
        public void ConfigThroughTheNotifier_ReachesTranslationsAndXml()
        {
            int translations = 0, definitions = 0;
            _extension.LanguageTranslationsChanged += (sender, e) => translations++;
            _extension.UiDefinitionChanged += (sender, e) => definitions++;
            // The assertions follow without waiting, so the notifier delivers config to the
            // extension synchronously.
            Instance.ExtensionConfigChangedNotifier.Notify("Translations", "{\"Hello\": \"Hallo\"}");
            Instance.ExtensionConfigChangedNotifier.Notify("XML", "<Extension />");
            Assert.Equal("Hallo", Translations["Hello"]);
            Assert.Equal(1, translations);
            Assert.Equal(1, definitions);
        }

        [Fact]
        public void MalformedTranslations_KeepTheOldOnesAndLog()
        {
            _extension.LoadTranslation("{\"Hello\": \"Hallo\"}");
            // The truncated JSON must leave the earlier translation in place and log an error.
            _extension.LoadTranslation("{\"Hello\": ");
            Assert.Equal("Hallo", Translations["Hello"]);
            Assert.Contains("[e] ExtensionSolution.Extension: loadTranslation", _output.ToString());
        }

        [Fact]
        public void UserAttributeFromTheHost_ReachesTheExtension()
        {
            // The verbose level is needed for the "Not handled" line to be printed.
            _extension.ConsoleCommand("debug v");
            _extension.DeviceProtocol.SetUserAttribute("Room", "Lounge");
            Assert.Contains("onUserAttributeChanged - attributeID : Room, Not handled", _output.ToString());
        }

        [Fact]
        public void ConsoleDebug_AndDispose_ClosesTheConnection()
        {
            // "debug" without a level prints the current one, which Dispose resets to "w".
            _extension.ConsoleCommand("debug");
            Assert.Contains("debug level: w", _output.ToString());
            AVASeries instance = Instance;
            _extension.Dispose();
            Wait.Until(() => !instance.Connected);
            // After Dispose, GetInstance for the same address builds a new object, so the old one
            // is no longer reused.
            Assert.NotSame(instance, Instance);
        }
    }
}
