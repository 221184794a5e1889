/*
 * Tells System.Text.Json how to read and write the whoami reply, its nested sync and files blocks,
 * and the lists of drawing projects, drawing sheets and superseded sheets. Each public property
 * fetches its metadata once from Options.GetTypeInfo and caches it in a backing field. The Create_
 * methods build that metadata, describing object types through their parameterized constructors,
 * which is why every property setter here throws. Writing runs through the handlers, which nest:
 * the response handler calls the sync block handler, which calls the files handler, which calls
 * the string list handler.
 */
using MelbeNor.Drawings;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace MelbeNor.Network
{
    // Source-generated JSON context for the Odoo API payloads.
    internal partial class OdooJsonContext : JsonSerializerContext
    {
        // ── WhoAmISyncBlock (init-only `Files` prop) ─────────────────────
        public JsonTypeInfo<WhoAmISyncBlock> WhoAmISyncBlock =>
            _WhoAmISyncBlock ??= (JsonTypeInfo<WhoAmISyncBlock>)Options.GetTypeInfo(typeof(WhoAmISyncBlock))!;
        /// <summary>
        /// Builds the sync block's metadata. ObjectCreator is null, so the one-argument constructor
        /// is the only way the reader can create a block.
        /// </summary>
        private JsonTypeInfo<WhoAmISyncBlock> Create_WhoAmISyncBlock(JsonSerializerOptions options)
        {
            // A true result means jsonTypeInfo already came from a custom converter found at
            // runtime, and the object metadata below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<WhoAmISyncBlock>(options, out JsonTypeInfo<WhoAmISyncBlock> jsonTypeInfo))
            {
                // The constructor delegate casts args[0] to WhoAmISyncFiles, so it relies on Files
                // staying at position 0 in WhoAmISyncBlockCtorParamInit.
                var objectInfo = new JsonObjectInfoValues<WhoAmISyncBlock>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new WhoAmISyncBlock((WhoAmISyncFiles)args[0]),
                    PropertyMetadataInitializer = _ => WhoAmISyncBlockPropInit(options),
                    ConstructorParameterMetadataInitializer = WhoAmISyncBlockCtorParamInit,
                    SerializeHandler = WhoAmISyncBlockSerializeHandler,
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<WhoAmISyncBlock>(options, objectInfo);
                // A null NumberHandling sets no rule for this type, so the behaviour set on the
                // options applies.
                jsonTypeInfo.NumberHandling = null;
            }
            // Set on both paths, so even converter-backed metadata is marked as coming from this
            // context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes the only property, Files, which appears as "files" in JSON. Its getter is used
        /// when writing, and its value arrives through the constructor when reading.
        /// </summary>
        private static JsonPropertyInfo[] WhoAmISyncBlockPropInit(JsonSerializerOptions options)
        {
            // The size 1 matches the single property. A new property needs this array and the
            // constructor parameter list to grow together.
            var props = new JsonPropertyInfo[1];
            var info = new JsonPropertyInfoValues<WhoAmISyncFiles>
            {
                IsProperty    = true,
                IsPublic      = true,
                IsVirtual     = false,
                DeclaringType = typeof(WhoAmISyncBlock),
                Converter     = null!,
                // Getter only — never set post-deserialize.
                Getter        = static (object obj) => ((WhoAmISyncBlock)obj).Files,
                Setter        = static (object obj, WhoAmISyncFiles value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition        = null,
                HasJsonInclude         = false,
                IsExtensionData        = false,
                NumberHandling         = null,
                PropertyName           = "Files",
                JsonPropertyName       = "files",
            };
            props[0] = JsonMetadataServices.CreatePropertyInfo(options, info);
            return props;
        }
        /// <summary>
        /// Writes {"files": ...} by hand. A null block becomes JSON null. A block whose Files is
        /// null still writes the key, and the files handler writes null as its value, giving
        /// {"files":null}.
        /// </summary>
        private void WhoAmISyncBlockSerializeHandler(Utf8JsonWriter writer, WhoAmISyncBlock value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            // The written name must match JsonPropertyName "files" above, or output written here
            // could not be read back into Files.
            writer.WritePropertyName(PropName_files);
            WhoAmISyncFilesSerializeHandler(writer, value.Files);

            writer.WriteEndObject();
        }
        /// <summary>
        /// Constructor parameters used when reading. Because the parameter has a default of null, a
        /// payload without "files" still builds a block, with Files null.
        /// </summary>
        private static JsonParameterInfoValues[] WhoAmISyncBlockCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Position 0 is the index the constructor delegate reads as args[0].
                Name         = "Files",
                ParameterType = typeof(WhoAmISyncFiles),
                Position     = 0,
                HasDefaultValue = true,
                DefaultValue    = null,
            },
        };

        // ── WhoAmISyncFiles (init-only `ChunkBytes` + `FileRefs` props) ──
        public JsonTypeInfo<WhoAmISyncFiles> WhoAmISyncFiles =>
            _WhoAmISyncFiles ??= (JsonTypeInfo<WhoAmISyncFiles>)Options.GetTypeInfo(typeof(WhoAmISyncFiles))!;
        /// <summary>
        /// Same pattern as the sync block, but with a two-argument constructor: args[0] becomes the
        /// nullable chunk size and args[1] the file reference list, matching positions 0 and 1 in
        /// WhoAmISyncFilesCtorParamInit.
        /// </summary>
        private JsonTypeInfo<WhoAmISyncFiles> Create_WhoAmISyncFiles(JsonSerializerOptions options)
        {
            // When this succeeds, a runtime custom converter supplies the metadata and none of the
            // object description below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<WhoAmISyncFiles>(options, out JsonTypeInfo<WhoAmISyncFiles> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<WhoAmISyncFiles>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new WhoAmISyncFiles((int?)args[0], (List<string>)args[1]),
                    PropertyMetadataInitializer = _ => WhoAmISyncFilesPropInit(options),
                    ConstructorParameterMetadataInitializer = WhoAmISyncFilesCtorParamInit,
                    SerializeHandler = WhoAmISyncFilesSerializeHandler,
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<WhoAmISyncFiles>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Two properties: chunk_bytes as int? and file_refs as List&lt;string&gt;. Both are read
        /// through getters only; their values reach the object through the constructor.
        /// </summary>
        private static JsonPropertyInfo[] WhoAmISyncFilesPropInit(JsonSerializerOptions options)
        {
            // The size 2 matches the two constructor parameters. Keep the property list and the
            // constructor parameter list the same length and meaning.
            var props = new JsonPropertyInfo[2];
            props[0] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<int?>
            {
                IsProperty    = true,
                IsPublic      = true,
                IsVirtual     = false,
                DeclaringType = typeof(WhoAmISyncFiles),
                Converter     = null!,
                Getter        = static (object obj) => ((WhoAmISyncFiles)obj).ChunkBytes,
                Setter        = static (object obj, int? value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition        = null,
                HasJsonInclude         = false,
                IsExtensionData        = false,
                NumberHandling         = null,
                PropertyName           = "ChunkBytes",
                JsonPropertyName       = "chunk_bytes",
            });
            props[1] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<List<string>>
            {
                IsProperty    = true,
                IsPublic      = true,
                IsVirtual     = false,
                DeclaringType = typeof(WhoAmISyncFiles),
                Converter     = null!,
                Getter        = static (object obj) => ((WhoAmISyncFiles)obj).FileRefs,
                Setter        = static (object obj, List<string> value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition        = null,
                HasJsonInclude         = false,
                IsExtensionData        = false,
                NumberHandling         = null,
                PropertyName           = "FileRefs",
                JsonPropertyName       = "file_refs",
            });
            return props;
        }
        /// <summary>
        /// Writes chunk_bytes, then file_refs, always emitting both keys. A null ChunkBytes is
        /// written as "chunk_bytes":null rather than left out. For example, ChunkBytes 65536 starts
        /// the object as {"chunk_bytes":65536,.
        /// </summary>
        private void WhoAmISyncFilesSerializeHandler(Utf8JsonWriter writer, WhoAmISyncFiles value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_chunk_bytes);
            // Going through the NullableInt32 metadata writes JSON null for a missing value and a
            // plain number otherwise.
            JsonSerializer.Serialize(writer, value.ChunkBytes, NullableInt32);
            writer.WritePropertyName(PropName_file_refs);
            // The name written just before this must stay "file_refs" to agree with the property
            // metadata.
            ListStringSerializeHandler(writer, value.FileRefs);

            writer.WriteEndObject();
        }
        /// <summary>
        /// Both parameters default to null, so a files block missing either key still constructs,
        /// with that argument null.
        /// </summary>
        private static JsonParameterInfoValues[] WhoAmISyncFilesCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name         = "ChunkBytes",
                ParameterType = typeof(int?),
                Position     = 0,
                HasDefaultValue = true,
                DefaultValue    = null,
            },
            new JsonParameterInfoValues
            {
                Name         = "FileRefs",
                ParameterType = typeof(List<string>),
                Position     = 1,
                HasDefaultValue = true,
                DefaultValue    = null,
            },
        };

        // ── List<DrawingProject> (top-level array shape) ─────────────────
        public JsonTypeInfo<List<DrawingProject>> ListDrawingProject =>
            _ListDrawingProject ??= (JsonTypeInfo<List<DrawingProject>>)Options.GetTypeInfo(typeof(List<DrawingProject>))!;
        /// <summary>
        /// List metadata. When reading, a new empty List&lt;DrawingProject&gt; is created and
        /// elements are added as they are read. When writing, ListDrawingProjectSerializeHandler is
        /// used.
        /// </summary>
        private JsonTypeInfo<List<DrawingProject>> Create_ListDrawingProject(JsonSerializerOptions options)
        {
            // A custom converter found at runtime takes priority over the list description.
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<DrawingProject>>(options, out JsonTypeInfo<List<DrawingProject>> jsonTypeInfo))
            {
                var info = new JsonCollectionInfoValues<List<DrawingProject>>
                {
                    ObjectCreator  = static () => new List<DrawingProject>(),
                    SerializeHandler = ListDrawingProjectSerializeHandler,
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<DrawingProject>, DrawingProject>(options, info);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// A null list writes null and an empty list writes []. Each element is written through the
        /// DrawingProject metadata property, so elements follow whatever that metadata describes.
        /// </summary>
        private void ListDrawingProjectSerializeHandler(Utf8JsonWriter writer, List<DrawingProject> value)
        {
            if (value is null) { writer.WriteNullValue(); return; }
            writer.WriteStartArray();
            foreach (var item in value) JsonSerializer.Serialize(writer, item, DrawingProject);
            writer.WriteEndArray();
        }

        // ── List<DrawingSheet> (top-level array shape) ───────────────────
        public JsonTypeInfo<List<DrawingSheet>> ListDrawingSheet =>
            _ListDrawingSheet ??= (JsonTypeInfo<List<DrawingSheet>>)Options.GetTypeInfo(typeof(List<DrawingSheet>))!;
        /// <summary>
        /// Same list shape as the drawing projects, for DrawingSheet elements.
        /// </summary>
        private JsonTypeInfo<List<DrawingSheet>> Create_ListDrawingSheet(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<DrawingSheet>>(options, out JsonTypeInfo<List<DrawingSheet>> jsonTypeInfo))
            {
                var info = new JsonCollectionInfoValues<List<DrawingSheet>>
                {
                    ObjectCreator  = static () => new List<DrawingSheet>(),
                    SerializeHandler = ListDrawingSheetSerializeHandler,
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<DrawingSheet>, DrawingSheet>(options, info);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Null gives null and an empty list gives []. Elements go through the DrawingSheet
        /// metadata property one by one, in list order.
        /// </summary>
        private void ListDrawingSheetSerializeHandler(Utf8JsonWriter writer, List<DrawingSheet> value)
        {
            if (value is null) { writer.WriteNullValue(); return; }
            writer.WriteStartArray();
            foreach (var item in value) JsonSerializer.Serialize(writer, item, DrawingSheet);
            writer.WriteEndArray();
        }

        // ── List<SupersededSheet> (top-level array shape) ────────────────
        public JsonTypeInfo<List<SupersededSheet>> ListSupersededSheet =>
            _ListSupersededSheet ??= (JsonTypeInfo<List<SupersededSheet>>)Options.GetTypeInfo(typeof(List<SupersededSheet>))!;
        /// <summary>
        /// Same list shape again, for SupersededSheet elements.
        /// </summary>
        private JsonTypeInfo<List<SupersededSheet>> Create_ListSupersededSheet(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<SupersededSheet>>(options, out JsonTypeInfo<List<SupersededSheet>> jsonTypeInfo))
            {
                var info = new JsonCollectionInfoValues<List<SupersededSheet>>
                {
                    ObjectCreator  = static () => new List<SupersededSheet>(),
                    SerializeHandler = ListSupersededSheetSerializeHandler,
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<SupersededSheet>, SupersededSheet>(options, info);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Null gives null and an empty list gives []. Elements are written in list order.
        /// </summary>
        private void ListSupersededSheetSerializeHandler(Utf8JsonWriter writer, List<SupersededSheet> value)
        {
            if (value is null) { writer.WriteNullValue(); return; }
            writer.WriteStartArray();
            // Unlike the two list handlers above, each element goes straight to
            // SupersededSheetSerializeHandler instead of through JsonSerializer with type
            // metadata.
            foreach (var item in value) SupersededSheetSerializeHandler(writer, item);
            writer.WriteEndArray();
        }

        // ── List<ActivityEntry> ──────────────────────────────────────────
        public JsonTypeInfo<List<ActivityEntry>> ListActivityEntry =>
            _ListActivityEntry ??= (JsonTypeInfo<List<ActivityEntry>>)Options.GetTypeInfo(typeof(List<ActivityEntry>))!;
    }

    // ── WhoAmIResponse ─────────────────────────────────────────────────────
    internal partial class OdooJsonContext
    {
        /// <summary>
        /// Property metadata for the whoami reply: version as int? and sync as the nested block.
        /// Both are read through getters; their setters throw because values arrive through the
        /// constructor parameters listed in WhoAmIResponseCtorParamInit.
        /// </summary>
        private static JsonPropertyInfo[] WhoAmIResponsePropInit(JsonSerializerOptions options)
        {
            // The size 2 matches the two constructor parameters, Version and Sync.
            var props = new JsonPropertyInfo[2];
            props[0] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<int?>
            {
                IsProperty    = true,
                IsPublic      = true,
                IsVirtual     = false,
                DeclaringType = typeof(WhoAmIResponse),
                Converter     = null!,
                Getter        = static (object obj) => ((WhoAmIResponse)obj).Version,
                Setter        = static (object obj, int? value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition        = null,
                HasJsonInclude         = false,
                IsExtensionData        = false,
                NumberHandling         = null,
                PropertyName           = "Version",
                JsonPropertyName       = "version",
            });
            // The sync property's type is WhoAmISyncBlock, so reading it uses the block metadata,
            // and through it the files metadata, defined earlier in this context.
            props[1] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<WhoAmISyncBlock>
            {
                IsProperty    = true,
                IsPublic      = true,
                IsVirtual     = false,
                DeclaringType = typeof(WhoAmIResponse),
                Converter     = null!,
                Getter        = static (object obj) => ((WhoAmIResponse)obj).Sync,
                Setter        = static (object obj, WhoAmISyncBlock value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition        = null,
                HasJsonInclude         = false,
                IsExtensionData        = false,
                NumberHandling         = null,
                PropertyName           = "Sync",
                JsonPropertyName       = "sync",
            });
            return props;
        }
        /// <summary>
        /// Top of the write chain: writes version, then passes Sync to
        /// WhoAmISyncBlockSerializeHandler, which writes the files block in turn. Both keys are
        /// always written; for example, Version 3 with Sync null gives {"version":3,"sync":null}.
        /// </summary>
        private void WhoAmIResponseSerializeHandler(Utf8JsonWriter writer, WhoAmIResponse value)
        {
            if (value is null) { writer.WriteNullValue(); return; }
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_version);
            // Like chunk_bytes, a null Version is written as JSON null through the NullableInt32
            // metadata.
            JsonSerializer.Serialize(writer, value.Version, NullableInt32);
            writer.WritePropertyName(PropName_sync);
            WhoAmISyncBlockSerializeHandler(writer, value.Sync);
            writer.WriteEndObject();
        }
        /// <summary>
        /// Version sits at position 0 and Sync at position 1. Each defaults to null, so a reply
        /// missing either key still constructs.
        /// </summary>
        private static JsonParameterInfoValues[] WhoAmIResponseCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name         = "Version",
                ParameterType = typeof(int?),
                Position     = 0,
                HasDefaultValue = true,
                DefaultValue    = null,
            },
            new JsonParameterInfoValues
            {
                Name         = "Sync",
                ParameterType = typeof(WhoAmISyncBlock),
                Position     = 1,
                HasDefaultValue = true,
                DefaultValue    = null,
            },
        };
    }
}
