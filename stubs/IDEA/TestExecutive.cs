// Replacement of the test executive's plug-in interfaces and step models. The host (here the
// example) implements the model and dialog interfaces and runs the steps by method name.
using IDEA.Extensions;
using IDEA.Hardware.Devices;
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.Core.Models;

namespace IDEA.TestExecutive.Core.Interfaces
{
    public interface ITestExecDialogService
    {
        void RaiseProgressDialog(string title, string message, int progress, bool isIndeterminate, bool canCancel);
        bool AskUser(string title, string question);
    }

    public interface ITestPackageDescriptor
    {
        StepExecutionResult RunStep(string methodName, StepExecutionInput input);
    }

    public interface ITEReadableModel
    {
        int Id { get; }
        string Name { get; }
    }

    public interface ITEModelDataProvider
    {
        string ReadModelParameters(string column);
        T ReadModelParameters<T>(string column);
        ITEReadableModel GetCurrentModel();
    }
}

namespace IDEA.TestExecutive.Core.Models
{
    public class StepExecutionInput(IReadOnlyDictionary<string, string> parameters)
    {
        public T GetStepParameterValueOrDefault<T>(string name, T defaultValue)
            => parameters.TryGetValue(name, out string value) ? value.Parse<T>() : defaultValue;
    }

    public class StepExecutionResult
    {
        public bool Passed { get; private init; }
        public string Message { get; private init; }

        public static StepExecutionResult CreateAutoResult(bool passed, string message) => new() { Passed = passed, Message = message };
        public static StepExecutionResult CreatePassedResult(string message) => CreateAutoResult(true, message);
        public static StepExecutionResult CreateFailedResult(string message) => CreateAutoResult(false, message);
    }
}

namespace IDEA.TestExecutive.Core.Models.Tests
{
    /// <summary>
    /// The host sets the nest, its model and the devices (one a nest) before running a step.
    /// </summary>
    public abstract class TestMethodPackageBase
    {
        public int Nest { get; set; }
        public ITEModelDataProvider ModelProvider { get; set; }
        public IReadOnlyList<Device> NestDevices { get; set; } = [];
        public VariableManager VariableManager { get; } = new();

        public abstract ITestPackageDescriptor GetTestMethodPackageDescriptor();

        protected T GetNestDevice<T>() where T : Device => NestDevices.ElementAtOrDefault(Nest) as T;
    }

    public class VariableManager
    {
        public Dictionary<string, string> Variables { get; } = [];

        public void AddVariable(string name, string value) => Variables[name] = value;
    }

    public class TestPackageDescriptor(Type packageType, TestMethodPackageBase package) : ITestPackageDescriptor
    {
        public StepExecutionResult RunStep(string methodName, StepExecutionInput input)
        {
            var method = packageType.GetMethod(methodName) ?? throw new MissingMethodException(packageType.Name, methodName);
            return (StepExecutionResult)method.Invoke(package, [input]);
        }
    }
}
