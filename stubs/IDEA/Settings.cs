// Replacement of the host framework's settings: a JSON file beside the program, read by node.
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using IDEA.Settings.Attributes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IDEA.Settings.Manager
{
    public class SettingsManager
    {
        private const string FileName = "settings.json";

        public static SettingsManager Instance { get; } = new();

        /// <summary>
        /// Reads the file on every call, so an edit is seen by the next read; a missing node gives
        /// the declared defaults.
        /// </summary>
        public T GetNode<T>(string node)
        {
            JObject settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, FileName)));
            return (settings[node] ?? new JObject()).ToObject<T>();
        }
    }
}

namespace IDEA.Settings.Attributes
{
    /// <summary>
    /// The value a property takes when the file lacks it, or always when shouldUseDefault is true.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class JsonDefaultValueAttribute(object value, bool shouldUseDefault) : Attribute
    {
        public object Value { get; } = value;
        public bool ShouldUseDefault { get; } = shouldUseDefault;
    }
}

namespace IDEA.Settings.Serialization
{
    public class JsonAdvConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType) => true;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject json = JObject.Load(reader);
            object result = existingValue ?? Activator.CreateInstance(objectType, true);
            foreach (PropertyInfo property in objectType.GetProperties().Where(p => p.CanWrite))
            {
                JsonDefaultValueAttribute defaultValue = property.GetCustomAttribute<JsonDefaultValueAttribute>();
                JToken token = json[property.Name];
                if (token is not null && defaultValue?.ShouldUseDefault != true)
                {
                    property.SetValue(result, token.ToObject(property.PropertyType, serializer));
                }
                else if (defaultValue is not null)
                {
                    property.SetValue(result, defaultValue.Value);
                }
            }
            return result;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
    }
}

namespace IDEA.MVVM
{
    public abstract record BindableRecordBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
