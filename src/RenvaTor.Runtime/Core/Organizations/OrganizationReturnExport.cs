/*
 * Return export summary: session count, source SHA-256 and byte count.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationReturnExport(int Sessions, string SourceSha256, long Bytes);
