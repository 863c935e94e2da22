/*
 * Bundles a rule's default identifiers, version and hashes with a custom digest and catalog
 * revision.
 */
using System;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Record equality compares all eight positional fields by value.
/// </summary>
internal sealed record NativeRouteOperatingRuleProvenance(
    string Kind,
    int DefaultVersion,
    string DefaultTemplateSha256,
    string DefaultCatalogSha256,
    Guid DefaultBookId,
    Guid DefaultRuleId,
    string CustomDigest,
    long CatalogRevision);
