/*
 * Represents one engine state event as it travels as JSON, with each property bound to a
 * snake_case field name through JsonPropertyName. Seq, Kind and At are the positional values every
 * instance is built with. The other parameters default to null, so one record shape can carry
 * events of any kind, each filling only the fields it uses. Nullable bools and strings keep "not
 * sent" apart from false or empty. The three 64-bit integer fields go through the converters named
 * on them instead of the default number handling.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraTia.RenvaTor.Contracts;

/// <summary>
/// As a positional record it compares by value across all fields, and a with-expression can copy an
/// event with one field changed without repeating the rest. The property-targeted attributes land
/// on the generated properties, which System.Text.Json matches to constructor parameters by name
/// when deserializing.
/// </summary>
public sealed record EngineStateEvent(
	[property: JsonPropertyName("seq")]
	[property: JsonConverter(typeof(LenientInt64JsonConverter))]
	long Seq,
	[property: JsonPropertyName("kind")]
	string Kind,
	[property: JsonPropertyName("at")]
	DateTimeOffset? At,
	[property: JsonPropertyName("organization_id")]
	string? OrganizationId = null,
	[property: JsonPropertyName("layout_id")]
	string? LayoutId = null,
	[property: JsonPropertyName("authenticated")]
	bool? Authenticated = null,
	[property: JsonPropertyName("desktop_admitted")]
	bool? DesktopAdmitted = null,
	[property: JsonPropertyName("credential")]
	string? Credential = null,
	[property: JsonPropertyName("reachable")]
	bool? Reachable = null,
	[property: JsonPropertyName("reason")]
	string? Reason = null,
	[property: JsonPropertyName("owner_node_id")]
	string? OwnerNodeId = null,
	[property: JsonPropertyName("generation")]
	[property: JsonConverter(typeof(LenientNullableInt64JsonConverter))]
	long? Generation = null,
	[property: JsonPropertyName("fenced")]
	bool? Fenced = null,
	[property: JsonPropertyName("is_local")]
	bool? IsLocal = null,
	[property: JsonPropertyName("candidacy_refusal")]
	string? CandidacyRefusal = null,
	[property: JsonPropertyName("witness_refusal")]
	string? WitnessRefusal = null,
	[property: JsonPropertyName("role")]
	string? Role = null,
	[property: JsonPropertyName("mounted")]
	bool? Mounted = null,
	[property: JsonPropertyName("sha256")]
	string? Sha256 = null,
	[property: JsonPropertyName("request_id")]
	string? RequestId = null,
	[property: JsonPropertyName("operation")]
	string? Operation = null,
	[property: JsonPropertyName("stage")]
	string? Stage = null,
	[property: JsonPropertyName("terminal")]
	bool? Terminal = null,
	[property: JsonPropertyName("error")]
	string? Error = null,
	[property: JsonPropertyName("stage_token")]
	string? StageToken = null,
	[property: JsonPropertyName("state")]
	string? State = null,
	[property: JsonPropertyName("measured")]
	bool? Measured = null,
	[property: JsonPropertyName("package_path")]
	string? PackagePath = null,
	[property: JsonPropertyName("layout_name")]
	string? LayoutName = null,
	[property: JsonPropertyName("cab_id")]
	string? CabId = null,
	[property: JsonPropertyName("bound")]
	bool? Bound = null,
	[property: JsonPropertyName("authorized")]
	bool? Authorized = null,
	[property: JsonPropertyName("refusal_reason")]
	string? RefusalReason = null,
	[property: JsonPropertyName("operator_action")]
	string? OperatorAction = null,
	[property: JsonPropertyName("train_id")]
	string? TrainId = null,
	[property: JsonPropertyName("virtual_address")]
	[property: JsonConverter(typeof(LenientNullableInt64JsonConverter))]
	long? VirtualAddress = null);
