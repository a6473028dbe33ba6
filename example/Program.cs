// Plays Crestron Home's part: creates a driver, starts it, prints its feedback and runs typed lines
// ("Member arg…") on the receiver's protocol.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using AVReceiver_Arcam_AVA35_IP;
using Crestron.RAD.DeviceTypes.RADAVReceiver;
using Crestron.SimplSharp;

string address = args.Length > 1 ? args[1] : "127.0.0.1";
JsonSerializerOptions json = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
object target;
if (args.Length > 0 && args[0] == "avr")
{
    AVReceiver_Arcam_Receiver_IP receiver = new AVReceiver_Arcam_Receiver_IP();
    receiver.StateChanged += (state, value) => Console.WriteLine($"{state}: {JsonSerializer.Serialize(value, json)}");
    receiver.Initialize(new IPAddress(address), 50000);
    AAVReceiverProtocol protocol = (AAVReceiverProtocol)receiver.DeviceProtocol;
    protocol.AvrZoneData?.AvrZone.ForEach(zone => zone.Changed += z => Console.WriteLine($"Zone 2: {JsonSerializer.Serialize(z, json)}"));
    target = protocol;
}
else
{
    Console.WriteLine("usage: example avr [address]");
    return;
}

string? line;
while ((line = Console.ReadLine()) != null)
{
    string name = line.Split(' ')[0];
    MethodInfo? method = target.GetType().GetMethods().FirstOrDefault(m => m.Name == name);
    if (method == null)
    {
        Console.WriteLine("no member " + name);
        continue;
    }
    ParameterInfo[] parameters = method.GetParameters();
    string[] words = line.Split(' ', parameters.Length + 1).Skip(1).ToArray();
    try
    {
        method.Invoke(target, parameters.Select((p, i) => Convert(words[i], p.ParameterType)).ToArray());
    }
    catch (Exception ex) when (ex is IndexOutOfRangeException || ex is FormatException || ex is ArgumentException)
    {
        Console.WriteLine($"{name}({string.Join(", ", parameters.Select(p => p.ParameterType.Name))})");
    }
}

static object Convert(string text, Type type)
{
    if (type.IsEnum)
    {
        return Enum.Parse(type, text);
    }
    return type.IsPrimitive || type == typeof(string) ? System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture) : Activator.CreateInstance(type, text)!;
}
