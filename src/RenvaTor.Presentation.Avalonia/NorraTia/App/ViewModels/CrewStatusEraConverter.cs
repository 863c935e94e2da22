using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Presents a crew member's status for the active series. Takes
/// <c>{Binding Status}</c> and <c>{Binding Era}</c> as a two-value group.
/// </summary>
public sealed class CrewStatusEraConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Status must be first and Era second; until both are bound with those types, the label is
        // blank rather than an error.
        if (values.Count >= 2 &&
            values[0] is CrewStatus status &&
            values[1] is CrewPanelEra era)
        {
            return CrewEraLabels.StatusLabel(status, era);
        }

        return string.Empty;
    }
}
