using IDEA.TestExecutive.Core.Interfaces;
using Newtonsoft.Json.Linq;

namespace Example
{
    /// <summary>
    /// The model the test executive hands the plug-in: a JSON file with Id, Name and the model's
    /// columns; file columns are relative to the model file.
    /// </summary>
    public class ModelFile : ITEModelDataProvider, ITEReadableModel
    {
        private readonly JObject _columns;
        private readonly string _folder;

        public ModelFile(string path)
        {
            _columns = JObject.Parse(File.ReadAllText(path));
            _folder = Path.GetDirectoryName(Path.GetFullPath(path));
        }

        public int Id => _columns.Value<int>("Id");
        public string Name => _columns.Value<string>("Name");

        public string ReadModelParameters(string column) => Path.GetFullPath(_columns.Value<string>(column), _folder);

        public T ReadModelParameters<T>(string column) => _columns[column].ToObject<T>();

        public ITEReadableModel GetCurrentModel() => this;
    }

    /// <summary>
    /// Prints the dialogs that the test executive would show; the user's answer is always yes.
    /// </summary>
    public class ConsoleDialog : ITestExecDialogService
    {
        public void RaiseProgressDialog(string title, string message, int progress, bool isIndeterminate, bool canCancel)
            => Console.WriteLine($"[{title}] {message}");

        public bool AskUser(string title, string question)
        {
            Console.WriteLine($"[{title}] {question} yes");
            return true;
        }
    }
}
