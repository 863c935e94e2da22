using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Services;

/// <summary>The role and era an operating session is started with.</summary>
public sealed record SessionStartOptions(CrewRole Role, RailroadEra Era);
