using Example;
using FP6StandIn;
using RenesasManager.Services;

namespace RenesasManager.Tests
{
    /// <summary>
    /// Three FP6 stand-ins on socat cables; the first two are the nests of the station's service.
    /// </summary>
    public sealed class StationFixture : IDisposable
    {
        /// <summary>
        /// Walks five levels up from the test binaries to the example model.
        /// </summary>
        public static readonly string ExampleModel = Path.GetFullPath("../../../../../example/model.json", AppContext.BaseDirectory);

        public string Folder { get; } = Directory.CreateTempSubdirectory("fp6").FullName;
        public string[] Ports { get; }
        public List<string> Events { get; } = [];
        public RenesasService Service { get; } = Station.CreateService();
        public ModelFile Model { get; } = new(ExampleModel);
        private readonly List<FP6Server> _servers;

        public StationFixture()
        {
            Ports = [.. Enumerable.Range(1, 3).Select(i => Path.Combine(Folder, $"fp6-{i}"))];
            _servers = [.. Ports.Select(FP6Server.Start)];
            Service.OnDeviceConnected += (sender, _) => Events.Add($"{((Devices.RenesasProgrammer)sender).Name} connected");
            Service.OnDeviceDisconnected += (sender, _) => Events.Add($"{((Devices.RenesasProgrammer)sender).Name} disconnected");
            Service.OpenAllDevices(Station.Descriptors(Ports[..2]));
        }

        public bool Update() => Service.UpdateRenesasProgrammer(2, Model);

        public void Dispose()
        {
            Service.KillAllDevices();
            _servers.ForEach(s => s.Dispose());
            Directory.Delete(Folder, true);
        }
    }

    [CollectionDefinition("station")]
    public class StationCollection : ICollectionFixture<StationFixture>
    {
    }
}
