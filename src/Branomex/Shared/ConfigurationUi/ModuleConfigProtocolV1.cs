/*
 * Defines the YAML wire format for configuration requests and responses and checks every message
 * on the way in and out. Reading runs a size check, a streaming structural scan and strict
 * deserialization, then validates the fields and applies the same size and structure checks to the
 * embedded payload string. Writing validates first and then checks the size of the serialized
 * text. Failures surface as InvalidDataException, with other exceptions wrapped, so callers handle
 * one exception type. Payloads are YAML text carried as a string inside the envelope and are
 * converted with SerializePayload and DeserializePayload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Branomex.Shared.ConfigurationUi
{
    /// <summary>
    /// Message sent to ask for an operation; the aliases fix the lowercase YAML keys, and the
    /// initializers give a Read request in Player scope under the current protocol.
    /// </summary>
    internal sealed class UiConfigRequest
    {
        [YamlMember(Alias = "protocol")] public string Protocol { get; set; } = ModuleConfigProtocolV1.ProtocolId;
        [YamlMember(Alias = "operation")] public string Operation { get; set; } = "Read";
        [YamlMember(Alias = "requestId")] public string RequestId { get; set; } = string.Empty;
        [YamlMember(Alias = "scope")] public string Scope { get; set; } = "Player";
        [YamlMember(Alias = "revision")] public string Revision { get; set; } = string.Empty;
        [YamlMember(Alias = "payload")] public string Payload { get; set; } = string.Empty;
    }

    /// <summary>
    /// Reply to a request, matched by RequestId; Status starts as "Failed" so a response that is
    /// never filled in does not report success.
    /// </summary>
    internal sealed class UiConfigResponse
    {
        [YamlMember(Alias = "protocol")] public string Protocol { get; set; } = ModuleConfigProtocolV1.ProtocolId;
        [YamlMember(Alias = "requestId")] public string RequestId { get; set; } = string.Empty;
        [YamlMember(Alias = "status")] public string Status { get; set; } = "Failed";
        [YamlMember(Alias = "revision")] public string Revision { get; set; } = string.Empty;
        [YamlMember(Alias = "payload")] public string Payload { get; set; } = string.Empty;
    }

    internal static class ModuleConfigProtocolV1
    {
        public const string ProtocolId = "branomex.teleporteverything.config.v1";
        /// <summary>
        /// Limit of 256 KiB on the UTF-8 size of any single envelope or payload text.
        /// </summary>
        public const int MaximumMessageBytes = 262144;
        /// <summary>
        /// At most 32 collections may be open at once during the structural scan.
        /// </summary>
        public const int MaximumNestingDepth = 32;
        public const int MaximumSequenceLength = 4096;
        /// <summary>
        /// Mapping entries are counted as key and value events, so the scan allows twice this many
        /// items per mapping.
        /// </summary>
        public const int MaximumMappingEntries = 4096;
        /// <summary>
        /// Total mapping, sequence and scalar events allowed in one YAML text.
        /// </summary>
        private const int MaximumNodeCount = 32768;
        private static readonly ISerializer Serializer = new SerializerBuilder().Build();
        /// <summary>
        /// Duplicate-key checking turns repeated mapping keys into a deserialization error rather
        /// than letting one value replace the other.
        /// </summary>
        private static readonly IDeserializer Deserializer = new DeserializerBuilder().WithDuplicateKeyChecking().Build();
        /// <summary>
        /// Operation and status names are compared ordinally, so casing must match exactly.
        /// </summary>
        private static readonly HashSet<string> RequestOperations = new HashSet<string>(StringComparer.Ordinal)
        { "Describe", "Read", "Defaults", "Validate", "Preflight", "Apply", "Poll" };
        private static readonly HashSet<string> ResponseStatuses = new HashSet<string>(StringComparer.Ordinal)
        { "Ok", "Invalid", "Denied", "Conflict", "Pending", "UnknownRequest", "Busy", "Failed" };

        /// <summary>
        /// Parses and fully validates an incoming request; the payload string is only checked for
        /// size and structure here and is not deserialized.
        /// </summary>
        public static UiConfigRequest ReadRequest(string message)
        {
            var request = ReadEnvelope<UiConfigRequest>(message);
            ValidateRequest(request);
            ValidateOptionalPayload(request.Payload);
            return request;
        }

        /// <summary>
        /// Validates before serializing so a malformed request is never written; the size of the
        /// result is checked again in WriteEnvelope.
        /// </summary>
        public static string WriteRequest(UiConfigRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            ValidateRequest(request);
            ValidateOptionalPayload(request.Payload);
            return WriteEnvelope(request);
        }

        public static UiConfigResponse ReadResponse(string message)
        {
            var response = ReadEnvelope<UiConfigResponse>(message);
            ValidateResponse(response);
            ValidateOptionalPayload(response.Payload);
            return response;
        }

        public static string WriteResponse(UiConfigResponse response)
        {
            if (response == null) throw new ArgumentNullException(nameof(response));
            ValidateResponse(response);
            ValidateOptionalPayload(response.Payload);
            return WriteEnvelope(response);
        }

        /// <summary>
        /// A null message counts as oversized, so null input is always rejected here.
        /// </summary>
        public static void CheckMessageSize(string message)
        {
            if (message == null || Encoding.UTF8.GetByteCount(message) > MaximumMessageBytes)
                throw new InvalidDataException("Configuration message exceeds the supported size.");
        }

        /// <summary>
        /// The size and structure checks run on the serializer's own output, so an oversized or
        /// too-deep object fails here instead of producing a payload readers would reject.
        /// </summary>
        public static string SerializePayload<T>(T payload)
        {
            try
            {
                var serialized = Serializer.Serialize(payload);
                ValidatePayloadText(serialized);
                return serialized;
            }
            catch (InvalidDataException)
            {
                throw;
            }
            catch (Exception error)
            {
                throw new InvalidDataException("Configuration payload could not be serialized.", error);
            }
        }

        /// <summary>
        /// Structure checks run before any deserialization, so deep nesting, aliases or multiple
        /// documents are rejected first. A YAML null result is reported as an empty payload.
        /// </summary>
        public static T DeserializePayload<T>(string payload)
        {
            ValidatePayloadText(payload);
            try
            {
                var result = Deserializer.Deserialize<T>(payload);
                if (ReferenceEquals(result, null)) throw new InvalidDataException("Configuration payload is empty.");
                return result;
            }
            catch (InvalidDataException)
            {
                throw;
            }
            catch (Exception error)
            {
                throw new InvalidDataException("Configuration payload is malformed or contains unknown fields.", error);
            }
        }

        /// <summary>
        /// Shared read path for both envelope types; the streaming scan bounds size and depth
        /// before the object deserializer runs.
        /// </summary>
        private static T ReadEnvelope<T>(string message) where T : class
        {
            CheckMessageSize(message);
            ValidateYamlStructure(message);
            try
            {
                var result = Deserializer.Deserialize<T>(message);
                if (ReferenceEquals(result, null)) throw new InvalidDataException("Configuration envelope is empty.");
                return result;
            }
            catch (InvalidDataException)
            {
                throw;
            }
            catch (Exception error)
            {
                throw new InvalidDataException("Configuration envelope is malformed or contains unknown fields.", error);
            }
        }

        private static string WriteEnvelope<T>(T envelope)
        {
            try
            {
                var message = Serializer.Serialize(envelope);
                // Checked after serialization because an envelope can exceed the limit even when
                // its payload alone fits.
                CheckMessageSize(message);
                return message;
            }
            catch (InvalidDataException)
            {
                throw;
            }
            catch (Exception error)
            {
                throw new InvalidDataException("Configuration envelope could not be serialized.", error);
            }
        }

        /// <summary>
        /// Checks run in order and the first failure throws. Payload null must be rejected here
        /// because ValidateOptionalPayload reads payload.Length.
        /// </summary>
        private static void ValidateRequest(UiConfigRequest request)
        {
            if (!string.Equals(request.Protocol, ProtocolId, StringComparison.Ordinal))
                throw new InvalidDataException("Unsupported configuration protocol.");
            if (request.Operation == null || !RequestOperations.Contains(request.Operation))
                throw new InvalidDataException("Unsupported configuration operation.");
            // The ID must contain a non-whitespace character, be at most 128 chars and have no
            // control characters, which also excludes newlines and tabs.
            if (string.IsNullOrWhiteSpace(request.RequestId) || request.RequestId.Length > 128 || ContainsControlCharacter(request.RequestId))
                throw new InvalidDataException("Configuration request ID is invalid.");
            if (!string.Equals(request.Scope, "Player", StringComparison.Ordinal) && !string.Equals(request.Scope, "Server", StringComparison.Ordinal))
                throw new InvalidDataException("Configuration scope is invalid.");
            // An empty revision is allowed; only null, over 256 chars, or control characters fail.
            if (request.Revision == null || request.Revision.Length > 256 || ContainsControlCharacter(request.Revision))
                throw new InvalidDataException("Configuration revision is invalid.");
            if (request.Payload == null) throw new InvalidDataException("Configuration payload cannot be null.");
        }

        private static void ValidateResponse(UiConfigResponse response)
        {
            if (!string.Equals(response.Protocol, ProtocolId, StringComparison.Ordinal))
                throw new InvalidDataException("Unsupported configuration protocol.");
            if (string.IsNullOrWhiteSpace(response.RequestId) || response.RequestId.Length > 128 || ContainsControlCharacter(response.RequestId))
                throw new InvalidDataException("Configuration response request ID is invalid.");
            if (response.Status == null || !ResponseStatuses.Contains(response.Status))
                throw new InvalidDataException("Configuration response status is invalid.");
            if (response.Revision == null || response.Revision.Length > 256 || ContainsControlCharacter(response.Revision))
                throw new InvalidDataException("Configuration response revision is invalid.");
            if (response.Payload == null) throw new InvalidDataException("Configuration response payload cannot be null.");
        }

        /// <summary>
        /// Uses char.IsControl, so both C0 and C1 control characters count.
        /// </summary>
        private static bool ContainsControlCharacter(string value)
        {
            foreach (var character in value)
            {
                if (char.IsControl(character)) return true;
            }
            return false;
        }

        /// <summary>
        /// An empty payload is allowed and skips the checks, since empty text yields no YAML
        /// document and would fail the single-document rule.
        /// </summary>
        private static void ValidateOptionalPayload(string payload)
        {
            if (payload.Length > 0) ValidatePayloadText(payload);
        }

        private static void ValidatePayloadText(string payload)
        {
            CheckMessageSize(payload);
            ValidateYamlStructure(payload);
        }

        /// <summary>
        /// Streams parser events without building a node tree, keeping a stack of open collections
        /// to enforce depth, per-collection length and total node limits, and requiring exactly one
        /// document with all collections closed at the end.
        /// </summary>
        private static void ValidateYamlStructure(string yaml)
        {
            try
            {
                var parser = new Parser(new StringReader(yaml));
                var frames = new List<CollectionFrame>();
                var documents = 0;
                var nodes = 0;
                while (parser.MoveNext())
                {
                    var parserEvent = parser.Current;
                    if (parserEvent == null) throw new InvalidDataException("Configuration YAML contains an invalid parser event.");
                    if (parserEvent is DocumentStart)
                    {
                        // A second document start fails immediately rather than at the end of the
                        // scan.
                        if (++documents > 1) throw new InvalidDataException("Multiple YAML documents are not supported.");
                        continue;
                    }
                    // Closing a collection pops its frame, so the stack depth always equals the
                    // number of collections open at the current point.
                    if (parserEvent is MappingEnd || parserEvent is SequenceEnd)
                    {
                        if (frames.Count == 0) throw new InvalidDataException("YAML collection structure is invalid.");
                        frames.RemoveAt(frames.Count - 1);
                        continue;
                    }
                    var isMappingStart = parserEvent is MappingStart;
                    var isSequenceStart = parserEvent is SequenceStart;
                    var isAlias = parserEvent is AnchorAlias;
                    var isScalar = parserEvent is Scalar;
                    if (isAlias) throw new InvalidDataException("YAML aliases are not supported in configuration payloads.");
                    // Stream and document boundary events fall through here and count toward no
                    // limit.
                    if (!(isMappingStart || isSequenceStart || isScalar || isAlias)) continue;

                    // A new collection counts as an item of its enclosing collection before its
                    // own frame is pushed.
                    if (++nodes > MaximumNodeCount) throw new InvalidDataException("Configuration payload contains too many YAML nodes.");
                    if (frames.Count > 0)
                    {
                        var parent = frames[frames.Count - 1];
                        // CollectionFrame is a class, so this increment updates the frame held in
                        // the list. Example: a mapping with 4096 entries reaches 8192 items and
                        // passes, while a 4097th key makes 8193 and fails.
                        if (++parent.ItemCount > (parent.IsMapping ? MaximumMappingEntries * 2 : MaximumSequenceLength))
                            throw new InvalidDataException("Configuration payload collection is too long.");
                    }
                    if (isMappingStart || isSequenceStart)
                    {
                        // Opening the 33rd nested collection fails; 32 levels are accepted.
                        if (frames.Count + 1 > MaximumNestingDepth) throw new InvalidDataException("Configuration payload is nested too deeply.");
                        frames.Add(new CollectionFrame(isMappingStart));
                    }
                }
                // Catches input that ends early, and text with no document at all.
                if (documents != 1 || frames.Count != 0)
                    throw new InvalidDataException("Configuration payload YAML structure is incomplete.");
            }
            catch (InvalidDataException)
            {
                throw;
            }
            catch (Exception error)
            {
                throw new InvalidDataException("Configuration YAML is malformed.", error);
            }
        }

        /// <summary>
        /// Count of items seen so far in one open collection, and whether that collection is a
        /// mapping, which selects the applicable length limit.
        /// </summary>
        private sealed class CollectionFrame
        {
            public CollectionFrame(bool isMapping) { IsMapping = isMapping; }
            public bool IsMapping { get; }
            public int ItemCount { get; set; }
        }
    }
}
