// Runs a script in the core-console host stand-in with the plug-in's commands registered but
// Initialize (and so the licence check) not run: tests begin behind the check.
// Arguments: drawing file or "-", plug-in dll, script, then static start-up methods to call ("Type.Method").
using System.Reflection;
using AcCoreConsole;

var host = new Host(args[0] == "-" ? null : args[0]);
var plugin = host.Load(args[1]);
host.RegisterCommands(plugin);
foreach (var call in args.Skip(3))
{
    int dot = call.LastIndexOf('.');
    plugin.GetType(call[..dot], true)!.GetMethod(call[(dot + 1)..], BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)!
        .Invoke(null, null);
}
using var script = File.OpenText(args[2]);
host.RunScript(script);
