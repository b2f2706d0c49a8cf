// The caller's part of a launch, as the game hub does it: builds the selection and the ticket
// (or grant) source from the command line, calls the library and prints each status line.
using Cylerel.CommunityCore;
using Cylerel.UniversalLauncher.Services;

var options = new Dictionary<string, string>();
for (var i = 1; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
string Option(string name) => options.TryGetValue(name, out var value) ? value : throw new ArgumentException("missing --" + name);
void Status(string line) => Console.WriteLine("status: " + line);
try
{
    if (args.FirstOrDefault() == "scoped")
    {
        var selection = new CommunityLaunchSelection(Option("server"), Option("product"), int.Parse(Option("zone")), Option("game"));
        var expires = DateTimeOffset.UtcNow.AddMinutes(double.Parse(Option("expires-minutes")));
        var outcome = await new ScopedInstanceCoordinator().RunAsync(Option("config"), selection, Option("root"), Option("community"),
            (profile, _) => Task.FromResult(new ScopedGameTicket(profile, Option("community"), Option("account"), Option("ticket"), expires)),
            () => { }, Status, () => Console.WriteLine("started"), CancellationToken.None,
            allowMaintenance: options.GetValueOrDefault("allow-maintenance") == "true");
        Console.WriteLine("outcome: " + outcome);
    }
    else if (args.FirstOrDefault() == "single")
    {
        await new Coordinator().RunAsync(Option("config"), Option("root"), (_, _) => Task.FromResult(Option("grant")),
            Status, () => Console.WriteLine("started"), CancellationToken.None);
        Console.WriteLine("outcome: done");
    }
    else
    {
        Console.Error.WriteLine("usage: scoped|single --config <file> --root <client folder> ... (see README)");
        return 2;
    }
    return 0;
}
catch (Exception exception)
{
    Console.WriteLine($"failed: {exception.GetType().Name}: {exception.Message}");
    return 1;
}
