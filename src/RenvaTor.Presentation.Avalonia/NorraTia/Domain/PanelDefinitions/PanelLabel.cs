using System.Collections.Generic;

namespace NorraTia.Domain.PanelDefinitions;

/// <summary>A section title: the default text and, optionally, one text per RailroadEra name.</summary>
public sealed record PanelLabel(string Default, IReadOnlyDictionary<string, string>? ByEra);
