/*
 * Turns crew catalog replies into snapshots and sends crew catalog writes. Each of the three row
 * readers first checks the whole reply for duplicate member names, then takes its rows from one of
 * its wrapper names and fills only its own list of a CloudCrewCatalogSnapshot, leaving the other
 * two empty. The crew directory part hands these readers to ReadCrewCatalogAsync, and its write
 * methods check their request before calling WriteCrewCatalogAsync, which posts through Admit and
 * reads the reply with ParseCrewWriteReceipt.
 */
using System.Collections.Immutable;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Authentication.Cloud;

/// <summary>
/// The crew catalog's row readers and its one write path. Rows come under the usual wrappers
/// (or the named list), at most <c>MaximumCrewRows</c> of them, with names and callsigns bounded
/// as the crew directory bounds them.
/// </summary>
internal sealed partial class CloudDeviceAuthTransport
{
    /// <summary>
    /// Each reader's list starts with its own name and shares rows, items and value with the other
    /// two.
    /// </summary>
    private static readonly string[] CrewMemberWrappers = ["members", "rows", "items", "value"];
    private static readonly string[] CrewPrincipalWrappers = ["principals", "rows", "items", "value"];
    private static readonly string[] CrewAssignmentWrappers = ["assignments", "rows", "items", "value"];

    private static CloudCrewCatalogSnapshot ParseCrewCatalogMembers(ReadOnlyMemory<byte> bytes)
    {
        using var document = CatalogDocument(bytes);
        // Runs before any row is read, so a name given twice anywhere in the reply rejects it
        // rather than letting TryGetProperty pick one value.
        EnsureUniqueNames(document.RootElement);
        var rows = CatalogRows(document.RootElement, CrewMemberWrappers, MaximumCrewRows);
        // A missing or null callsign becomes an empty string, and userId is set through the
        // initializer rather than the constructor.
        var members = CatalogList(rows, row => new CloudCrewCatalogMember(
            CatalogGuid(row, "id"),
            CatalogText(row, "name", MaximumCrewNameLength),
            CatalogOptionalText(row, "callsign", MaximumCrewCallsignLength) ?? string.Empty,
            CatalogInt(row, "status"),
            CatalogBool(row, "isAvailableForAssignment"),
            CatalogStrings(row, "qualifiedRoles", 64),
            CatalogOptionalGuid(row, "activeAssignmentId"))
        {
            UserId = CatalogOptionalGuid(row, "userId"),
        });
        return new CloudCrewCatalogSnapshot(members, [], []);
    }

    private static CloudCrewCatalogSnapshot ParseCrewPrincipals(ReadOnlyMemory<byte> bytes)
    {
        using var document = CatalogDocument(bytes);
        EnsureUniqueNames(document.RootElement);
        var rows = CatalogRows(document.RootElement, CrewPrincipalWrappers, MaximumCrewRows);
        // Unlike members, principals carry status as text of at most 64 characters, and an absent
        // readiness message becomes empty.
        var principals = CatalogList(rows, row => new CloudCrewPrincipal(
            CatalogGuid(row, "principalId"),
            CatalogInt(row, "principalKind"),
            CatalogOptionalGuid(row, "crewMemberId"),
            CatalogOptionalGuid(row, "npcPersonaId"),
            CatalogText(row, "name", MaximumCrewNameLength),
            CatalogOptionalText(row, "callsign", MaximumCrewCallsignLength) ?? string.Empty,
            CatalogText(row, "status", 64),
            CatalogBool(row, "isAvailable"),
            CatalogStrings(row, "qualifiedRoles", 64),
            CatalogOptionalGuid(row, "activeAssignmentId"),
            CatalogOptionalText(row, "readinessMessage", 512) ?? string.Empty));
        return new CloudCrewCatalogSnapshot([], principals, []);
    }

    private static CloudCrewCatalogSnapshot ParseCrewAssignments(ReadOnlyMemory<byte> bytes)
    {
        using var document = CatalogDocument(bytes);
        EnsureUniqueNames(document.RootElement);
        var rows = CatalogRows(document.RootElement, CrewAssignmentWrappers, MaximumCrewRows);
        // Assignment rows are the only ones read with a fractional number, durationMinutes, and
        // they keep the authority fence flag per row.
        var assignments = CatalogList(rows, row => new CloudCrewAssignment(
            CatalogGuid(row, "id"),
            CatalogOptionalGuid(row, "crewMemberId"),
            CatalogOptionalText(row, "crewMemberName", MaximumCrewNameLength) ?? string.Empty,
            CatalogGuid(row, "trainId"),
            CatalogInt(row, "dccAddress"),
            CatalogInt(row, "role"),
            CatalogInt(row, "status"),
            CatalogDouble(row, "durationMinutes"),
            CatalogInt(row, "principalKind"),
            CatalogOptionalGuid(row, "npcPersonaId"),
            CatalogOptionalText(row, "principalDisplayName", MaximumCrewNameLength) ?? string.Empty,
            CatalogBool(row, "authorityFencePending")));
        return new CloudCrewCatalogSnapshot([], [], assignments);
    }

    private static CloudCrewCallerEligibility ParseCrewCallerEligibility(ReadOnlyMemory<byte> bytes)
    {
        // Unlike the row readers, this one does not call EnsureUniqueNames; it reads a single
        // object whose absent reason becomes an empty string.
        using var document = CatalogDocument(bytes, 4);
        var root = CatalogObject(document.RootElement);
        return new CloudCrewCallerEligibility(
            CatalogBool(root, "hasLiveRow"),
            CatalogOptionalGuid(root, "crewMemberId"),
            CatalogBool(root, "isEligible"),
            CatalogOptionalText(root, "reason", 512) ?? string.Empty);
    }

    /// <summary>
    /// One crew write (POST). An answer that never arrives is uncertain, since the write may have
    /// landed; a 200 says whether the authority fence is still pending.
    /// </summary>
    private Task<CloudAuthResult<CloudCrewWriteReceipt>> WriteCrewCatalogAsync(
        CloudAccessGrant grant, string path, object body, CancellationToken cancellationToken)
    {
        // Checked before Admit, so a bad grant throws to the caller without taking a request slot.
        ValidateOrganizationGrant(grant);
        // The fallback, used when no answer arrives, yields Uncertain because the write may have
        // landed; a 200, 201 or 204 yields Observed with the parsed receipt, and any other status
        // goes to CatalogRefusal with uncertain set.
        return Admit(use => SendAsync(
            use,
            path,
            body,
            grant.AccessToken,
            () => new CloudAuthResult<CloudCrewWriteReceipt>(
                CloudAuthDisposition.Uncertain, null, "cloud_catalog_write_uncertain"),
            (status, bytes) => status is HttpStatusCode.OK or HttpStatusCode.Created or HttpStatusCode.NoContent
                ? new CloudAuthResult<CloudCrewWriteReceipt>(
                    CloudAuthDisposition.Observed, ParseCrewWriteReceipt(bytes), null)
                : CatalogRefusal<CloudCrewWriteReceipt>(status, uncertain: true),
            uncertainRefusals: true,
            method: HttpMethod.Post,
            maximumResponseBytes: MaximumCrewResponseBytes),
            cancellationToken);
    }

    private static CloudCrewWriteReceipt ParseCrewWriteReceipt(ReadOnlyMemory<byte> bytes)
    {
        // A 204 carries no body, so an empty reply reads as no pending fence rather than as a
        // protocol error.
        if (bytes.IsEmpty)
        {
            return new CloudCrewWriteReceipt(false);
        }
        using var document = CatalogDocument(bytes, 4);
        // A non-empty body must be one object holding authorityFencePending as a boolean.
        return new CloudCrewWriteReceipt(CatalogBool(CatalogObject(document.RootElement), "authorityFencePending"));
    }
}
