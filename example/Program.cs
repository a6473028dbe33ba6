// Plays Crestron Home's part: creates a driver, starts it, prints its feedback and runs typed lines "Member arg…"
// on its targets; any other line is a UI command for the extension ("NavDPad.Up", "BackButton").
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using AVReceiver_Arcam_AVA35_IP;
using Crestron.RAD.DeviceTypes.RADAVReceiver;
using Crestron.SimplSharp;
using Janus.Crestron.Arcam.AVA_AVP;
using Janus.Crestron.Arcam.Radia;

string address = args.Length > 1 ? args[1] : "127.0.0.1";
// Enum values in the printed feedback appear by name, not by number.
JsonSerializerOptions json = new() { Converters = { new JsonStringEnumConverter() } };
object[] targets;
Extension_Arcam_Radia_IP? extension = null;
if (args.Length > 0 && args[0] == "avr")
{
    AVReceiver_Arcam_Receiver_IP receiver = new();
    receiver.StateChanged += (state, value) => Console.WriteLine($"{state}: {JsonSerializer.Serialize(value, json)}");
    receiver.Initialize(new IPAddress(address), 50000);
    AAVReceiverProtocol protocol = (AAVReceiverProtocol)receiver.DeviceProtocol;
    // If zone data is absent, no zone handlers are attached.
    protocol.AvrZoneData?.AvrZone.ForEach(zone => zone.Changed += z => Console.WriteLine($"Zone 2: {JsonSerializer.Serialize(z, json)}"));
    targets = [protocol];
}
else if (args.Length > 0 && args[0] == "radia")
{
    extension = new Extension_Arcam_Radia_IP();
    extension.PropertyChanged += (key, value) => Console.WriteLine($"{key}: {value}");
    extension.LanguageTranslationsChanged += (sender, e) => Console.WriteLine("LanguageTranslationsChanged");
    extension.UiDefinitionChanged += (sender, e) => Console.WriteLine("UiDefinitionChanged");
    extension.Initialize(new IPAddress(address), 50000);
    // Order matters: a typed member name is looked up on these targets in turn, and the first one
    // with a method of that name wins.
    targets = [extension, extension.DeviceProtocol, AVASeries.GetInstance(address).ExtensionConfigChangedNotifier];
}
else
{
    Console.WriteLine("usage: example avr|radia [address]");
    return;
}

string? line;
while ((line = Console.ReadLine()) != null)
{
    string name = line.Split(' ')[0];
    object? target = targets.FirstOrDefault(t => t.GetType().GetMethods().Any(m => m.Name == name));
    // When several overloads share the name, the first one that reflection returns is used.
    MethodInfo? method = target?.GetType().GetMethods().First(m => m.Name == name);
    if (method == null)
    {
        // In avr mode extension is null, so a line that matches no member is dropped without
        // output.
        extension?.DoCommand(line);
        continue;
    }
    ParameterInfo[] parameters = method.GetParameters();
    // Splitting into one more piece than there are parameters gives the last parameter the rest of
    // the line, spaces included. For example, "Notify XML a b" with two parameters yields "XML"
    // and "a b".
    string[] words = line.Split(' ', parameters.Length + 1).Skip(1).ToArray();
    try
    {
        method.Invoke(target, parameters.Select((p, i) => Convert(words[i], p.ParameterType)).ToArray());
    }
    catch (Exception ex) when (ex is IndexOutOfRangeException || ex is FormatException || ex is ArgumentException)
    {
        // Too few words, or a word that fails to convert, prints the member's expected parameter
        // types.
        Console.WriteLine($"{name}({string.Join(", ", parameters.Select(p => p.ParameterType.Name))})");
    }
}

static object Convert(string text, Type type)
{
    if (type.IsEnum)
    {
        return Enum.Parse(type, text);
    }
    // Primitives are parsed with the invariant culture, so "1.5" reads the same in every locale.
    // Any other type needs a constructor that takes one string, as IPAddress has.
    return type.IsPrimitive || type == typeof(string) ? System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture) : Activator.CreateInstance(type, text)!;
}
