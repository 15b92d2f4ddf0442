using System.Text.Json.Serialization;

namespace CaptainsDeck.Providers.Admin;

/// <summary>
/// The helper's wire format. Fields are included for the (path, message) tuples of
/// <see cref="CaptainsDeck.Core.Operations.OperationResult"/>, and its get-only lists are filled in place.
/// Not indented: each message is one line.
/// </summary>
[JsonSourceGenerationOptions(
	PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
	DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
	IncludeFields = true,
	PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate)]
[JsonSerializable(typeof(AdminMessage))]
internal sealed partial class AdminJson : JsonSerializerContext;
