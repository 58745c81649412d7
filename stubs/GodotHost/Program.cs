// Stands in for the Godot engine's start-up: loads the game assembly, creates the scene class
// named on the command line, sets its exported members from Name=Value arguments, adds it to a
// new scene tree and runs the frame loop (about 60 frames a second, in real time) until the scene
// calls GetTree().Quit(code); the program exits with that code.
//
//   dotnet run --project stubs/GodotHost -- <SceneClass> [Member=Value ...] [-- user args]
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Godot;

if (args.Length == 0 || args[0].StartsWith('-'))
{
    Console.Error.WriteLine("usage: GodotHost <SceneClass> [Member=Value ...] [-- user args]");
    return 2;
}

int split = Array.IndexOf(args, "--");
string[] settings = (split < 0 ? args[1..] : args[1..split]);
OS.SetCmdlineUserArgs(split < 0 ? Array.Empty<string>() : args[(split + 1)..]);

Assembly game = Assembly.Load("WorldOfDalnozoCraft");
Type[] scenes = game.GetTypes().Where(t => t.Name == args[0] && typeof(Node).IsAssignableFrom(t) && !t.IsAbstract).ToArray();
if (scenes.Length != 1)
{
    Console.Error.WriteLine(scenes.Length == 0 ? $"no scene class named '{args[0]}'" : $"scene class name '{args[0]}' is ambiguous");
    return 2;
}
var scene = (Node)Activator.CreateInstance(scenes[0])!;

foreach (string setting in settings)
{
    int eq = setting.IndexOf('=');
    string name = eq > 0 ? setting[..eq] : setting;
    MemberInfo? member = scenes[0].GetMember(name, MemberTypes.Field | MemberTypes.Property, BindingFlags.Public | BindingFlags.Instance).FirstOrDefault();
    Type? type = (member as FieldInfo)?.FieldType ?? (member as PropertyInfo)?.PropertyType;
    if (eq <= 0 || type == null)
    {
        Console.Error.WriteLine($"'{setting}': expected Member=Value with a public field or property of {args[0]}");
        return 2;
    }
    string text = setting[(eq + 1)..];
    type = Nullable.GetUnderlyingType(type) ?? type;
    object value = type == typeof(bool) ? bool.Parse(text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    if (member is FieldInfo field) field.SetValue(scene, value); else ((PropertyInfo)member!).SetValue(scene, value);
}

var tree = new SceneTree();
SynchronizationContext.SetSynchronizationContext(tree.SynchronizationContext);
tree.Root.AddChild(scene);
int code = tree.Run(60);
Console.Out.Flush();
return code;
