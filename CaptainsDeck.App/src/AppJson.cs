using System.Text.Json.Serialization;

namespace CaptainsDeck.App;

/// <summary>JSON source-generation context for the operation history record.
/// DefaultIgnoreCondition.WhenWritingNull omits null members from the written
/// shape.</summary>
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(CaptainsDeck.App.Operations.OperationRecord))]
internal sealed partial class AppJson : System.Text.Json.Serialization.JsonSerializerContext;
