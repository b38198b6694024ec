/*
 * A bindable settings record, serialized through JsonAdvConverter, that holds one flag for
 * skipping buffer verification per run. The flag defaults to false and is stored through
 * SetProperty.
 */
using IDEA.MVVM;
using IDEA.Settings.Attributes;
using IDEA.Settings.Serialization;
using Newtonsoft.Json;

namespace RenesasManager.Models
{
	[JsonConverter(typeof(JsonAdvConverter))]
	internal record RenesasSettings : BindableRecordBase
	{
		public const string Node = "renesasSettings";

		[JsonDefaultValue(false, shouldUseDefault: false)]
		public bool RenesasSkipBufferVerificationPerRun
		{
			get => _renesasSkipBufferVerificationPerRun;
			set => SetProperty(ref _renesasSkipBufferVerificationPerRun, value);
		}
		bool _renesasSkipBufferVerificationPerRun;
	}
}
