// Stand-in for the server-management panel that loads plug-ins.
//   PluginHost [--state=Running] [--users=a,b] [--config=settings.json] [--basedir=dir] [--wait=seconds]
//              <Plugin> <Step> [Name=Value ...] [+ <Step> [Name=Value ...] ...]
//   PluginHost licence <command> [...]
using ModuleShared;
using Newtonsoft.Json;
using PluginHost;

// Parses the leading --name[=value] options, hands `licence` commands to LicenceCommands, and
// otherwise loads the named plug-in into Host. It then runs each `+`-separated step and prints
// every result as indented JSON with enum names.
var options = args.TakeWhile(a => a.StartsWith("--")).Select(a => a[2..].Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "true");
var rest = args.SkipWhile(a => a.StartsWith("--")).ToList();

if (rest.Count < 2)
{
    Console.Error.WriteLine("usage: PluginHost [--state=S] [--users=a,b] [--config=file] [--basedir=dir] [--wait=s] <Plugin> <Step> [Name=Value ...] [+ <Step> ...]");
    Console.Error.WriteLine("       PluginHost licence <state|hash|activate KEY|refresh|requery|info KEY...>");
    return 2;
}

if (rest[0] == "licence")
{
    return await LicenceCommands.RunAsync(rest.Skip(1).ToList(), options);
}

try
{
    var host = new Host(options);
    host.Load(rest[0]);

    var steps = new List<List<string>> { new() };
    foreach (var word in rest.Skip(1))
    {
        if (word == "+") steps.Add(new());
        else steps[^1].Add(word);
    }

    foreach (var step in steps.Where(s => s.Count > 0))
    {
        var arguments = step.Skip(1).Select(a => a.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
        var result = await host.RunAsync(step[0], arguments);
        Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented, new Newtonsoft.Json.Converters.StringEnumConverter()));
    }

    if (options.TryGetValue("wait", out var wait))
    {
        await Task.Delay(TimeSpan.FromSeconds(double.Parse(wait, System.Globalization.CultureInfo.InvariantCulture)));
    }

    (host.Plugin as IDisposable)?.Dispose();
    return 0;
}
catch (Exception ex)
{
    var inner = ex is System.Reflection.TargetInvocationException { InnerException: not null } t ? t.InnerException : ex;
    Console.Error.WriteLine($"error: {inner.GetType().Name}: {inner.Message}");
    return 1;
}
