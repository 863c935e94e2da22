/*
 * Builds a read-only picture of one layout's micro nodes. It first checks that the organization,
 * hardware registry, feedback store and layout definition agree. It then validates every declared
 * node in one pass and turns the layout's hardware bindings into address bindings for enabled
 * nodes. Validation stops at the first bad row and yields an empty declaration list plus a refusal
 * code, in which case no bindings are built. Lookups go through keys built by BindingKey.
 * CurrentSession reads the shared session authority on every call instead of caching it.
 */
using RenvaTor.Runtime.Contracts;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace RenvaTor.Runtime.Core.MicroNodes;

internal sealed record MicroNodeBinding(
    MicroNodeProtocol Protocol,
    string NodeId,
    string Address,
    MicroNodeAddressKind Kind,
    Guid ElementId,
    Guid ConnectionId,
    RuntimeHardwareTarget Target)
{
    /// <summary>
    /// Recomputed on each access in the same format as BindingKey, so FindBinding can compare a
    /// freshly built key against every binding.
    /// </summary>
    internal string Key => MicroNodeWorld.BindingKey(Protocol, NodeId, Address);
}

internal sealed class MicroNodeWorld
{
    private readonly SessionAuthority session;

    internal Guid OrganizationId { get; }
    internal Guid LayoutId { get; }
    internal Guid RuntimeEpoch { get; }
    internal SensorFeedbackStore Feedback { get; }
    internal HardwareConnectionRegistry Registry { get; }
    internal ImmutableArray<MicroNodeDeclaration> Declarations { get; }
    internal ImmutableArray<MicroNodeBinding> Bindings { get; }
    internal string? DeclarationRefusal { get; }

    internal MicroNodeWorld(
        Guid organizationId,
        LayoutRuntimeDefinition definition,
        HardwareConnectionRegistry registry,
        SensorFeedbackStore feedback,
        SessionAuthority session)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(feedback);
        ArgumentNullException.ThrowIfNull(session);
        // The feedback store must be the one the registry already uses, and the registry's output
        // authority must belong to the same layout as the definition; otherwise construction fails
        // outright.
        if (organizationId == Guid.Empty || !registry.UsesFeedback(feedback) || registry.OutputAuthority.LayoutId != definition.LayoutId)
        {
            throw new InvalidDataException("micro_node_world_mismatch");
        }
        OrganizationId = organizationId;
        LayoutId = definition.LayoutId;
        RuntimeEpoch = registry.OutputAuthority.RuntimeEpoch;
        Feedback = feedback;
        Registry = registry;
        this.session = session;
        (Declarations, DeclarationRefusal) = ReadDeclarations(definition.MicroNodes);
        // A refusal leaves both Declarations and Bindings empty, so later lookups find nothing
        // rather than a partial set.
        Bindings = DeclarationRefusal is null ? ReadBindings(definition, Declarations) : [];
    }

    internal (Guid SessionId, long Generation)? CurrentSession()
    {
        // The snapshot is read once into a local so that every check below applies to the same
        // state.
        var snapshot = session.Snapshot;
        // Null unless the session is active for this layout with a non-empty id and a positive
        // lease generation.
        if (!snapshot.Active || snapshot.LayoutId != LayoutId || snapshot.SessionId == Guid.Empty || snapshot.LeaseGeneration <= 0)
        {
            return null;
        }
        return (snapshot.SessionId, snapshot.LeaseGeneration);
    }

    internal static string BindingKey(MicroNodeProtocol protocol, string nodeId, string address)
    {
        // The protocol's numeric enum value, not its name, starts the key, so reordering the enum
        // members changes every key. Node id and address pass through MicroNodeText.ToLower before
        // joining with "|".
        return ((byte)protocol).ToString(CultureInfo.InvariantCulture) + "|" + MicroNodeText.ToLower(nodeId) + "|" + MicroNodeText.ToLower(address);
    }

    internal MicroNodeDeclaration? Declaration(string nodeId)
    {
        // Only enabled rows match, and the first match wins. Case-insensitive duplicate ids were
        // already refused in ReadDeclarations.
        return Declarations.FirstOrDefault(row => row.Enabled && MicroNodeText.EqualsIgnoreCase(row.NodeId, nodeId));
    }

    internal MicroNodeBinding? FindBinding(MicroNodeProtocol protocol, string nodeId, string address)
    {
        var key = BindingKey(protocol, nodeId, address);
        // Linear scan that returns null when no binding has the key.
        return Bindings.FirstOrDefault(row => row.Key == key);
    }

    private static (ImmutableArray<MicroNodeDeclaration> Declarations, string? Refusal) ReadDeclarations(
        IReadOnlyList<RuntimeMicroNode> rows)
    {
        var declarations = ImmutableArray.CreateBuilder<MicroNodeDeclaration>();
        // Ids are compared through MicroNodeText.IgnoreCaseComparer, so "Node" and "node" count as
        // duplicates.
        var ids = new HashSet<string>(MicroNodeText.IgnoreCaseComparer);
        // Serial paths are compared ordinally (case-sensitive), and only enabled serial nodes are
        // recorded.
        var serialPaths = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            var data = row.Data;
            var protocol = MicroNodeIdentity.ParseProtocol(row.Input.Protocol ?? "");
            var nodeId = row.Input.NodeId ?? "";
            if (row.Id == Guid.Empty || row.LayoutId == Guid.Empty || row.Input.ConnectionId == Guid.Empty ||
                !MicroNodeIdentity.IsValidSegment(nodeId) || protocol == MicroNodeProtocol.Unknown)
            {
                return ([], "invalid_micro_node_declaration");
            }
            // This runs before the config checks, so a duplicate id is reported as a duplicate
            // even when its config is also bad.
            if (!ids.Add(nodeId))
            {
                return ([], "duplicate_micro_node_id");
            }
            if (!TryConfigObject(data))
            {
                return ([], "invalid_micro_node_config");
            }
            string path;
            string host;
            string sessionId;
            int baud;
            int port;
            try
            {
                // Path and host are trimmed but the session id is not, so a whitespace-only
                // mqttSessionId counts as present.
                path = OptionalText(data, "serialPortPath").Trim();
                host = OptionalText(data, "webSocketHost").Trim();
                sessionId = OptionalText(data, "mqttSessionId");
                baud = OptionalNumber(data, "serialBaudRate");
                port = OptionalNumber(data, "webSocketPort");
            }
            catch (InvalidDataException)
            {
                return ([], "invalid_micro_node_declaration");
            }
            // Each protocol may set only its own transport fields. For example, a BinarySerial
            // node with baud 115200 and a path passes, baud 600 fails, and any host, port or
            // session id fails.
            if (protocol == MicroNodeProtocol.BinarySerial)
            {
                if (path.Length == 0 || baud is < 1200 or > 4000000 || host.Length != 0 || port != 0 || sessionId.Length != 0)
                {
                    return ([], "invalid_binary_serial_declaration");
                }
            }
            else if (path.Length != 0 || baud != 0)
            {
                return ([], "invalid_micro_node_transport_shape");
            }
            if (protocol == MicroNodeProtocol.JsonWebSocket)
            {
                // Host and port must be set together or both left empty. For example, host "h"
                // with port 0 is refused, and so is port 8080 with no host.
                if ((host.Length == 0) != (port == 0) || port is < 0 or > 65535 || sessionId.Length != 0)
                {
                    return ([], "invalid_json_websocket_declaration");
                }
            }
            else if (host.Length != 0 || port != 0)
            {
                return ([], "invalid_micro_node_transport_shape");
            }
            // Only Mqtt may carry a session id.
            if (protocol != MicroNodeProtocol.Mqtt && sessionId.Length != 0)
            {
                return ([], "invalid_micro_node_transport_shape");
            }
            // A disabled serial node may share a path with an enabled one, but two enabled nodes
            // cannot.
            if (row.IsEnabled && protocol == MicroNodeProtocol.BinarySerial && !serialPaths.Add(path))
            {
                return ([], "invalid_binary_serial_declaration");
            }
            string displayName;
            string firmwareVersion;
            try
            {
                displayName = OptionalText(data, "displayName");
                firmwareVersion = OptionalText(data, "firmwareVersionDeclared");
            }
            catch (InvalidDataException)
            {
                return ([], "invalid_micro_node_declaration");
            }
            // An empty display name falls back to the node id, and an empty path or host is stored
            // as null.
            declarations.Add(new MicroNodeDeclaration(
                row.Id, row.Input.ConnectionId, nodeId, protocol,
                displayName.Length == 0 ? nodeId : displayName,
                path.Length == 0 ? null : path, baud,
                host.Length == 0 ? null : host, port,
                firmwareVersion, row.IsEnabled));
        }
        return (declarations.ToImmutable(), null);
    }

    private static ImmutableArray<MicroNodeBinding> ReadBindings(
        LayoutRuntimeDefinition definition,
        ImmutableArray<MicroNodeDeclaration> declarations)
    {
        var bindings = ImmutableArray.CreateBuilder<MicroNodeBinding>();
        foreach (var binding in definition.HardwareBindings)
        {
            // A binding that lacks protocol, address or kind is skipped silently rather than
            // refusing the whole layout.
            if (binding.Input.Protocol is null ||
                binding.SymbolicAddress is null ||
                binding.AddressKind is null)
            {
                continue;
            }
            // NodeId is compared with ==, which is case-sensitive, unlike the lookup in
            // Declaration. The connection must also match, and the node must be enabled.
            var declaration = declarations.FirstOrDefault(row =>
                row.Enabled &&
                row.ConnectionId == binding.Input.ConnectionId &&
                row.NodeId == binding.Input.NodeId);
            if (declaration is null)
            {
                continue;
            }
            var kind = MicroNodeIdentity.ParseAddressKind(binding.AddressKind);
            if (kind == MicroNodeAddressKind.Unknown)
            {
                continue;
            }
            // Protocol and NodeId are taken from the declaration, so the binding's key uses the
            // declared spelling of the id.
            bindings.Add(new MicroNodeBinding(
                declaration.Protocol, declaration.NodeId, binding.SymbolicAddress,
                kind, binding.TargetId, binding.Input.ConnectionId, binding.Target));
        }
        return bindings.ToImmutable();
    }

    private static bool TryConfigObject(JsonElement data)
    {
        try
        {
            // configJson must be absent, empty, or a string holding a JSON object. A string such
            // as "[1]" parses but returns false.
            var raw = OptionalText(data, "configJson");
            if (raw.Length == 0)
            {
                return true;
            }
            using var parsed = JsonDocument.Parse(raw);
            return parsed.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException)
        {
            return false;
        }
    }

    private static string OptionalText(JsonElement data, string name)
    {
        // Data that is not an object is treated as having no fields.
        if (data.ValueKind != JsonValueKind.Object)
        {
            return "";
        }
        var field = RuntimeDefinitionJson.Field(data, name);
        // A present field of another kind, such as a number or a boolean, throws
        // InvalidDataException, which ReadDeclarations turns into a refusal code.
        return field.ValueKind switch
        {
            JsonValueKind.Undefined => "",
            JsonValueKind.String => field.GetString() ?? "",
            JsonValueKind.Null => "",
            _ => throw new InvalidDataException("micro_node_declaration_field_invalid")
        };
    }

    private static int OptionalNumber(JsonElement data, string name)
    {
        if (data.ValueKind != JsonValueKind.Object)
        {
            return 0;
        }
        var field = RuntimeDefinitionJson.Field(data, name);
        return field.ValueKind switch
        {
            JsonValueKind.Undefined => 0,
            JsonValueKind.Number when field.TryGetInt32(out var value) => value,
            JsonValueKind.Null => 0,
            _ => throw new InvalidDataException("micro_node_declaration_field_invalid")
        };
    }
}
