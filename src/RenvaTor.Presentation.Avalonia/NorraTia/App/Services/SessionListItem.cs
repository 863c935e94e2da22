using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Services;

/// <summary>One operating session of the catalog's list.</summary>
public sealed record SessionListItem(
    Guid Id,
    Guid LayoutId,
    string Name,
    string StatusLabel,
    int ParticipantCount,
    int MaxParticipants,
    int CurrentShift,
    string LayoutName,
    SessionStartOptions? StartOptions,
    SessionRichness? Richness,
    bool? OffersEnd);
