/*
 * Bundles one organization's simulated industry and its cuts for a physical startup scope, with a
 * change flag and optional reason.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Security.Cryptography;
namespace RenvaTor.Runtime.Contracts;
public sealed record PhysicalIndustrySnapshot(PhysicalStartupRequest Scope, Guid OrganizationId, SimulationIndustrySnapshot Industry, ImmutableArray<PhysicalIndustryCut> Cuts, bool CanChange, string? ChangeReason = null);
