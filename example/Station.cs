/*
 * Builds the RenesasService with console handlers for its connection events and turns port names
 * into numbered RS-232 descriptors. It runs one test step on one nest by building a fresh
 * RenesasTestMethods package around the model and the service's device list. The step's result is
 * returned together with the variables the package recorded. A package is made per call, so
 * variables never carry over from one step or nest to the next.
 */
using IDEA.CommonModels.Connection;
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.Core.Models;
using RenesasManager.Devices;
using RenesasManager.Models;
using RenesasManager.Services;
using RenesasManager.Tests;

namespace Example
{
    /// <summary>
    /// The test executive's part: opens one programmer a nest and runs steps by method name.
    /// </summary>
    public static class Station
    {
        public static RenesasService CreateService()
        {
            RenesasService service = new();
            // Each handler casts the sender to RenesasProgrammer, so a sender of any other type
            // would throw inside the handler.
            service.OnDeviceConnected += (sender, _) => Console.WriteLine($"{((RenesasProgrammer)sender).Name}: connected");
            service.OnDeviceDisconnected += (sender, _) => Console.WriteLine($"{((RenesasProgrammer)sender).Name}: disconnected");
            service.OnDeviceOpenError += (sender, _) => Console.WriteLine($"{((RenesasProgrammer)sender).Name}: open error");
            service.OnDeviceCloseError += (sender, _) => Console.WriteLine($"{((RenesasProgrammer)sender).Name}: close error");
            return service;
        }

        /// <summary>
        /// One enabled descriptor a port, with Ids 1..n.
        /// </summary>
        public static IEnumerable<RenesasDescriptor> Descriptors(IEnumerable<string> ports)
            => ports.Select((port, i) => new RenesasDescriptor(new Rs232ConnectionDescriptor { COMPort = port, Baudrate = 115200 })
            {
                // Ids and names start at 1, while the nest index used by RunStep starts at 0. The
                // port at index 0 becomes Id 1, "Nest 1", and nest 0.
                Id = i + 1,
                Name = $"Nest {i + 1}",
                Enabled = true
            });

        /// <summary>
        /// Runs a step given as "Method" or "Method:Name=value;Name=value" on one nest.
        /// </summary>
        public static (StepExecutionResult Result, Dictionary<string, string> Variables) RunStep(RenesasService service, ITEModelDataProvider model, int nest, string step)
        {
            string[] parts = step.Split(':', 2);
            // "Method:A=1;B=x=y" gives A="1" and B="x=y". A name repeated in the list throws in
            // ToDictionary. A pair without '=' throws on p[1], and so does a trailing "Method:",
            // since its empty text still yields one empty pair.
            Dictionary<string, string> parameters = parts.Length == 1 ? [] : parts[1].Split(';').Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);
            RenesasTestMethods package = new() { Nest = nest, ModelProvider = model, NestDevices = service.DevCollection };
            // The part before the colon is the method name that the descriptor looks up on the
            // package.
            StepExecutionResult result = package.GetTestMethodPackageDescriptor().RunStep(parts[0], new StepExecutionInput(parameters));
            return (result, package.VariableManager.Variables);
        }
    }
}
