// Does the test executive's part: opens the programmers, updates them with a model, runs steps
// and the programmers' own calls, and prints the results.
using Example;
using RenesasManager.Devices;
using RenesasManager.Enums;
using Serilog;

// Two arguments are the least accepted: the model file and the port list. With just those two, the
// programmers are opened and then killed again with no action in between.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: Example <model.json> <port>[,<port>...] [update | <Step>[:Name=value;...] | version | baudrate[=N] | prm | conf | files | hex=<file>]...");
    return 1;
}

Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
ModelFile model = new(args[0]);
// Each port becomes one nest, in the order given. For example, "COM3,COM4" gives nest index 0 on
// COM3 and nest index 1 on COM4, because Station.Descriptors numbers them in this order.
string[] ports = args[1].Split(',');
var service = Station.CreateService();
service.OpenAllDevices(Station.Descriptors(ports));
ConsoleDialog dialog = new();

// Actions run in command-line order. The try sits inside the loop, so a failing action only prints
// its message and the next action still runs.
foreach (string action in args[2..])
{
    try
    {
        // The split stops at the first '=', so "hex=a=b.hex" keeps "a=b.hex" as the file name. A
        // word without '=', such as "version", gives a one-element array.
        string[] words = action.Split('=', 2);
        if (action == "update")
        {
            // The nest count passed here is the number of ports given, which matches the number of
            // descriptors opened above.
            bool ready = await service.UpdateRenesasProgrammerAsync(ports.Length, model, dialog);
            Console.WriteLine($"update: {(ready ? "every nest is ready to start" : "not every nest is ready to start")}");
            continue;
        }
        // Any action starting with "Renesas" is taken as a step name, optionally followed by
        // ":Name=value;...". It is run once on every nest, and each nest's result and variables
        // are printed.
        if (action.StartsWith("Renesas"))
        {
            for (int nest = 0; nest < service.DevCount; nest++)
            {
                var (result, variables) = Station.RunStep(service, model, nest, action);
                Console.WriteLine($"Nest {nest + 1} {action}: {(result.Passed ? "PASS" : "FAIL")} - {result.Message}");
                foreach (var variable in variables)
                {
                    Console.WriteLine($"    {variable.Key} = {variable.Value}");
                }
            }
            continue;
        }
        // Every other action is applied to each programmer in turn. An unknown word throws on the
        // first programmer, so it is reported once and no programmer is touched.
        foreach (RenesasProgrammer programmer in service.DevCollection)
        {
            switch (words[0])
            {
                case "version":
                    Console.WriteLine($"{programmer.Name} version: {programmer.DeviceVersion}");
                    break;
                case "baudrate":
                    if (words.Length > 1)
                    {
                        // "baudrate=115200" looks up the enum member "br115200". A number with no
                        // such member throws before anything is set, so no programmer changes.
                        programmer.Baudrate = Enum.Parse<Baudrate>("br" + words[1]);
                    }
                    Console.WriteLine($"{programmer.Name} baudrate: {programmer.Baudrate}");
                    break;
                case "prm":
                    Console.WriteLine($"{programmer.Name} parameter info: {programmer.ParameterInfo.Trim()}");
                    break;
                case "conf":
                    Console.WriteLine($"{programmer.Name} device information: {programmer.DeviceInformation.Trim()}");
                    break;
                case "files":
                    Console.WriteLine($"{programmer.Name} files: {programmer.FilenameRunning.Trim()}");
                    break;
                case "hex":
                    // A bare "hex" with no '=' fails on words[1] and is reported by the catch. The
                    // count printed is the number of lines in the file.
                    programmer.UploadHexFile(words[1]);
                    Console.WriteLine($"{programmer.Name} hex: {File.ReadAllLines(words[1]).Length} records in {words[1]}");
                    break;
                default:
                    throw new ArgumentException($"Unknown action '{action}'.");
            }
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine($"{action}: {ex.Message}");
    }
}

// Reached after all actions, failed or not, because every action's exception was caught inside the
// loop.
service.KillAllDevices();
// Flushes the console logger before the process ends, so buffered log events are not lost.
await Log.CloseAndFlushAsync();
return 0;
