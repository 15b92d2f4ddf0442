namespace CaptainsDeck.Core.Settings
{
    using global::System;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using SourceGenJsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonTypeInfo;

    internal sealed partial class SettingsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType>? jsonTypeInfo)
        {
            JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            jsonTypeInfo = null;
            return false;
        }
        private static JsonConverter? GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter? runtimeConverter = options.Converters[i];
                if (runtimeConverter != null && runtimeConverter.CanConvert(type))
                {
                    return ExpandConverter(type, runtimeConverter, options, validateCanConvert: false);
                }
            }

            return null;
        }
        private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options);
                if (converter is null or JsonConverterFactory)
                {
                    throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            return converter;
        }

        /// <summary>
        /// Gets the JsonTypeInfo for a given type.
        /// </summary>
        /// <param name="type">The type to resolve.</param>
        /// <returns>The JSON type information for the specified type.</returns>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.42308")]
        public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? GetTypeInfo(global::System.Type type)
        {
            Options.TryGetTypeInfo(type, out SourceGenJsonTypeInfo? typeInfo);
            return typeInfo;
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.42308")]
        SourceGenJsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }
            if (type == typeof(bool?))
            {
                return Create_NullableBoolean(options);
            }
            if (type == typeof(double))
            {
                return Create_Double(options);
            }
            if (type == typeof(global::CaptainsDeck.Core.Settings.AppSettings))
            {
                return Create_AppSettings(options);
            }
            if (type == typeof(global::CaptainsDeck.Core.Settings.Bookmark))
            {
                return Create_Bookmark(options);
            }
            if (type == typeof(global::CaptainsDeck.Core.Settings.ExternalTool))
            {
                return Create_ExternalTool(options);
            }
            if (type == typeof(global::CaptainsDeck.Core.Settings.ImportedScheme))
            {
                return Create_ImportedScheme(options);
            }
            if (type == typeof(global::CaptainsDeck.Core.Settings.SavedConnection))
            {
                return Create_SavedConnection(options);
            }
            if (type == typeof(global::CaptainsDeck.Core.Settings.SavedSearch))
            {
                return Create_SavedSearch(options);
            }
            if (type == typeof(global::CaptainsDeck.Core.Settings.Synclet))
            {
                return Create_Synclet(options);
            }
            if (type == typeof(global::CaptainsDeck.Core.Settings.Workspace))
            {
                return Create_Workspace(options);
            }
            if (type == typeof(global::System.Collections.Generic.Dictionary<string, bool>))
            {
                return Create_DictionaryStringBoolean(options);
            }
            if (type == typeof(global::System.Collections.Generic.Dictionary<string, double>))
            {
                return Create_DictionaryStringDouble(options);
            }
            if (type == typeof(global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<string>>))
            {
                return Create_DictionaryStringListString(options);
            }
            if (type == typeof(global::System.Collections.Generic.Dictionary<string, string>))
            {
                return Create_DictionaryStringString(options);
            }
            if (type == typeof(global::System.Collections.Generic.HashSet<string>))
            {
                return Create_HashSetString(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::CaptainsDeck.Core.Settings.Bookmark>))
            {
                return Create_ListBookmark(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::CaptainsDeck.Core.Settings.ExternalTool>))
            {
                return Create_ListExternalTool(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::CaptainsDeck.Core.Settings.ImportedScheme>))
            {
                return Create_ListImportedScheme(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::CaptainsDeck.Core.Settings.SavedConnection>))
            {
                return Create_ListSavedConnection(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::CaptainsDeck.Core.Settings.SavedSearch>))
            {
                return Create_ListSavedSearch(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::CaptainsDeck.Core.Settings.Synclet>))
            {
                return Create_ListSynclet(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::CaptainsDeck.Core.Settings.Workspace>))
            {
                return Create_ListWorkspace(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<string>))
            {
                return Create_ListString(options);
            }
            if (type == typeof(int))
            {
                return Create_Int32(options);
            }
            if (type == typeof(int?))
            {
                return Create_NullableInt32(options);
            }
            if (type == typeof(int[]))
            {
                return Create_Int32Array(options);
            }
            if (type == typeof(long))
            {
                return Create_Int64(options);
            }
            if (type == typeof(long?))
            {
                return Create_NullableInt64(options);
            }
            if (type == typeof(string))
            {
                return Create_String(options);
            }

            return null;
        }
    }
}
