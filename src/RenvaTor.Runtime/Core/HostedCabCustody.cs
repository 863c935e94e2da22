/*
 * Declares four positional records with init-only properties and value equality, holding custody
 * and decoder data without logic.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NSec.Cryptography;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Two identities are equal only when all five fields match, including CustodyGeneration.
/// </summary>
internal sealed record HostedCabHolderIdentity(Guid ClientTenureId, string Hu, long CustodyGeneration, Guid RegistrationId, Guid ClientIdentity);

internal sealed record HostedCabCustodyToken(
    Guid Identity,
    Guid RuntimeId,
    Guid SessionId,
    Guid RegistrationId,
    Guid ConsistId,
    Guid TrainId,
    int VirtualAddress,
    long CustodyGeneration,
    Guid SourceIdentity,
    Guid ClientIdentity);

/// <summary>
/// ObligationId and AttemptId are nullable, so an observation can exist without either; Status and
/// Reason are plain strings.
/// </summary>
internal sealed record HostedCabCustodyObservation(
    Guid? ObligationId,
    Guid? AttemptId,
    Guid RegistrationId,
    Guid TrainId,
    int VirtualAddress,
    long CustodyGeneration,
    Guid ClientTenureId,
    string Hu,
    string Status,
    string Reason);

/// <summary>
/// LeadLocoId and LeadDecoder are nullable and may be absent.
/// </summary>
internal sealed record HostedCabDecoderFunctions(Guid? LeadLocoId, bool CatalogPresent, string UnavailableReason, RuntimeDecoderConfiguration? LeadDecoder);
