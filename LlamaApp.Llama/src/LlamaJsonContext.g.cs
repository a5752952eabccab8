namespace LlamaApp.Llama
{
    using System.Text.Json.Serialization;

    [JsonSerializable(typeof(global::LlamaApp.Llama.LlamaManager.ModelsResponseDto), TypeInfoPropertyName = "ModelsResponseDto")]
    internal partial class LlamaJsonContext : JsonSerializerContext
    {
    }
}
