namespace TimeLinkLauncher.Core
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, WriteIndented = true, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Never, ReadCommentHandling = global::System.Text.Json.JsonCommentHandling.Skip)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::TimeLinkLauncher.Core.RegistryFile))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::TimeLinkLauncher.Core.LauncherSettings))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::TimeLinkLauncher.Core.Toolchains.Record))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<string, long>))]
    internal sealed partial class CoreJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
