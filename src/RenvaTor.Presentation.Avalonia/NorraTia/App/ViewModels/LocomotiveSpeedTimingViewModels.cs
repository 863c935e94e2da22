/*
 * Turns runtime speed-measurement data into display text and edit state for locomotive speed
 * screens, with all numbers formatted in the current culture. A calibration snapshot becomes a
 * status label, progress guidance and per-pass summaries. Hand-entered timing rows keep raw text,
 * validate it into a timing on demand, and report every edit through the owner's callback. Stored
 * profile variants become text for coverage, timings, scale and applicability. Block feedback
 * becomes display text and a colour brush. Each derived property is recomputed on every read from
 * the wrapped value.
 */
using System.Collections.Immutable;
using System.Globalization;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed record SensorCalibrationRunChoice(SensorCalibrationSnapshot Value)
{
    public Guid RunId => Value.RunId;

    public string Label
    {
        get
        {
            // Unrecognised status codes fall through to the generic "Measurement" label.
            var state = Value.Status switch
            {
                "prepared" => "Prepared",
                "armed" => "Pass armed",
                "start-observed" => "First detector seen",
                "finished" => "Finished",
                "cancelled" => "Cancelled",
                "failed" => "Needs attention",
                _ => "Measurement"
            };
            // Saved is checked first, so a run that is both saved and retained shows only the
            // saved suffix.
            return Value.Saved
                ? state + " • saved"
                : Value.Retained ? state + " • kept after release" : state;
        }
    }

    public string ProgressText
    {
        get
        {
            // A pending pass with an armed step overrides the status-based text, and StartObserved
            // picks which of the two prompts is shown.
            if (Value.Pending && Value.ArmedDecoderSpeedStep is { } step)
            {
                var direction = DecoderDirection(Value.ArmedDecoderForward);
                return Value.StartObserved
                    ? "Host saw the start detector. Continue through the other detector at decoder " + StepText(step) + ", " + direction + "."
                    : "Pass armed at decoder " + StepText(step) + ", " + direction + ". Drive through the detectors, then refresh observation.";
            }
            // Arms are tried in order, so finished-and-saved wins over finished-and-retained,
            // which wins over a plain finish.
            return Value.Status switch
            {
                "prepared" => "Measurement started. Send a running command, then arm a pass.",
                "finished" when Value.Saved => "Saved. Choose Use for next session to apply it.",
                "finished" when Value.Retained => "Finished and kept after release. Disconnect hardware before saving.",
                "finished" => "Finished. Stop, release, and disconnect hardware before saving.",
                "cancelled" => "This measurement was cancelled. Cancel did not stop the train.",
                "failed" => "This pass did not complete. Arm again after the train has a stable running command.",
                _ => "Refresh observation after the train has moved through both detectors."
            };
        }
    }

    public string CoverageText
    {
        get
        {
            // Reverse is the remainder of the accepted passes, and nothing caps the counts. For
            // example, 5 passes with 4 forward show "4 of 3" forward and "1 of 3" reverse.
            var forward = Value.AcceptedPasses.Count(row => row.DecoderForward);
            var reverse = Value.AcceptedPasses.Length - forward;
            return "Forward passes " + CountText(forward) + ". Reverse passes " + CountText(reverse) + ". Three original transits complete a measured direction. Measured speed is not measured braking.";
        }
    }

    /// <summary>
    /// The default-or-empty check returns an empty list before Select runs, because enumerating a
    /// default ImmutableArray throws.
    /// </summary>
    public ImmutableArray<string> PassSummaries =>
        Value.AcceptedPasses.IsDefaultOrEmpty
            ? []
            : [.. Value.AcceptedPasses.Select(row =>
                "Decoder " + StepText(row.DecoderSpeedStep) + ", " + DecoderDirection(row.DecoderForward) +
                ", " + row.DistanceMm.ToString("0.###", CultureInfo.CurrentCulture) + " mm in " +
                row.ElapsedSeconds.ToString("0.###", CultureInfo.CurrentCulture) + " s.")];

    public string LifecycleText =>
        (Value.Finished ? "Finished. " : "Not finished. ") +
        (Value.Retained ? "Kept after physical release. " : "") +
        (Value.Saved ? "Saved." : "Not saved.");

    /// <summary>
    /// Null means the decoder has not acknowledged a direction yet.
    /// </summary>
    private static string DecoderDirection(bool? forward)
    {
        return forward == true
            ? "decoder forward"
            : forward == false ? "decoder reverse" : "decoder direction not yet acknowledged";
    }

    private static string StepText(int step)
    {
        return "step " + step.ToString(CultureInfo.CurrentCulture);
    }

    private static string CountText(int count)
    {
        return count.ToString(CultureInfo.CurrentCulture) + " of 3";
    }
}

/// <summary>
/// One editable timing row. Any text change raises the derived flags and the preview, then calls
/// the owner's callback.
/// </summary>
public sealed class LocomotiveSpeedTimingRowViewModel : ViewModelBase
{
    private static readonly NumberStyles Number = NumberStyles.Float;
    private Action changed;
    /// <summary>
    /// The suggested step is kept so that HasChanges can compare against its original text.
    /// </summary>
    private readonly int initialStep;
    private string stepText;
    private string distanceText;
    private string elapsedSecondsText;

    public LocomotiveSpeedTimingRowViewModel(int suggestedStep, Action changed)
    {
        this.changed = changed;
        initialStep = suggestedStep;
        stepText = suggestedStep.ToString(CultureInfo.CurrentCulture);
        distanceText = "";
        elapsedSecondsText = "";
    }

    public string StepText
    {
        get => stepText;
        // Null is stored as empty text, and notification fires only when the text actually
        // changed.
        set { if (SetProperty(ref stepText, value ?? "")) Notify(); }
    }

    public string DistanceText
    {
        get => distanceText;
        set { if (SetProperty(ref distanceText, value ?? "")) Notify(); }
    }

    public string ElapsedSecondsText
    {
        get => elapsedSecondsText;
        set { if (SetProperty(ref elapsedSecondsText, value ?? "")) Notify(); }
    }

    /// <summary>
    /// The comparison is textual. With a suggested step of 10, retyping "10" is not a change, but
    /// "010" is. Any distance or elapsed text counts as a change.
    /// </summary>
    public bool HasChanges =>
        StepText != initialStep.ToString(CultureInfo.CurrentCulture) ||
        DistanceText.Length > 0 ||
        ElapsedSecondsText.Length > 0;
    /// <summary>
    /// An untouched row with blank distance and time is not flagged as invalid, although TryTiming
    /// fails for it.
    /// </summary>
    public bool HasInvalidTiming => HasChanges && !TryTiming(out _);
    public string PreviewText =>
        TryTiming(out var timing)
            ? timing.Step.ToString(CultureInfo.CurrentCulture) + " / " +
              timing.DistanceMm.ToString(CultureInfo.CurrentCulture) + " mm / " +
              timing.ElapsedSeconds.ToString(CultureInfo.CurrentCulture) + " s"
            : "";

    /// <summary>
    /// All three fields must parse in the current culture. The step must be 2 to 128 inclusive, and
    /// distance and seconds must be finite and above zero. For example, step "1" fails, and Float
    /// style lets a distance of "1e3" parse as 1000.
    /// </summary>
    public bool TryTiming(out LocomotiveSpeedTiming timing)
    {
        if (int.TryParse(
                StepText,
                NumberStyles.Integer,
                CultureInfo.CurrentCulture,
                out var step) &&
            step is >= 2 and <= 128 &&
            double.TryParse(
                DistanceText,
                Number,
                CultureInfo.CurrentCulture,
                out var distance) &&
            double.IsFinite(distance) && distance > 0 &&
            double.TryParse(
                ElapsedSecondsText,
                Number,
                CultureInfo.CurrentCulture,
                out var seconds) &&
            double.IsFinite(seconds) && seconds > 0)
        {
            timing = new LocomotiveSpeedTiming(step, distance, seconds);
            return true;
        }

        // The zeroed timing on failure is only a placeholder, and callers must rely on the return
        // value.
        timing = new LocomotiveSpeedTiming(0, 0, 0);
        return false;
    }

    private void Notify()
    {
        OnPropertyChanged(nameof(HasChanges));
        OnPropertyChanged(nameof(HasInvalidTiming));
        OnPropertyChanged(nameof(PreviewText));
        changed();
    }
}

/// <summary>
/// Read-only display wrapper for one stored speed-profile variant. The selection flag is fixed at
/// construction.
/// </summary>
public sealed class LocomotiveSpeedVariantViewModel : ViewModelBase
{
    public LocomotiveSpeedVariantViewModel(
        LocomotiveSpeedProfileVariant value,
        bool isSelected)
    {
        Value = value;
        IsSelected = isSelected;
    }

    public LocomotiveSpeedProfileVariant Value { get; }
    public Guid VariantId => Value.VariantId;
    public string Name => Value.Name;
    public bool IsSelected { get; }
    public bool Applicable => Value.Applicable;
    public string DisplayName => IsSelected ? Value.Name + " (selected)" : Value.Name;
    public string CoverageText =>
        DirectionCoverage("Forward", Value.Forward) + " " +
        DirectionCoverage("Reverse", Value.Reverse) + " Measured transit speed. Braking is not measured.";
    public string TimingsText =>
        DirectionTimings("Forward", Value.Forward) + " " +
        DirectionTimings("Reverse", Value.Reverse);
    /// <summary>
    /// RecordedAtUtc is taken as a UTC DateTime before formatting, so the "UTC" suffix is accurate
    /// regardless of the stored offset.
    /// </summary>
    public string RecordedText =>
        Value.RecordedAtUtc.UtcDateTime.ToString(
            "yyyy-MM-dd HH:mm",
            CultureInfo.CurrentCulture) + " UTC";
    /// <summary>
    /// Up to eight decimals are kept, so 87 shows "1:87" and 87.1 shows "1:87.1".
    /// </summary>
    public string ScaleText => "1:" + Value.ScaleRatio.ToString("0.########", CultureInfo.CurrentCulture);
    /// <summary>
    /// Known reason codes map to specific text, and any other reason gets the generic
    /// not-applicable message.
    /// </summary>
    public string ApplicabilityText =>
        Value.Applicable
            ? "Applies to the current locomotive."
            : Value.ApplicabilityReason switch
            {
                "native_speed_profile_source_missing" =>
                    "This locomotive is no longer in any imported layout.",
                "native_speed_profile_source_unavailable" =>
                    "The current locomotive source cannot be used to record.",
                "native_speed_profile_source_ambiguous" =>
                    "Imported layouts disagree about this locomotive.",
                "native_speed_profile_binding_mismatch" =>
                    "The locomotive source has changed since this profile was recorded.",
                _ => "This profile does not apply to the current locomotive."
            };

    private static string DirectionCoverage(
        string direction,
        ImmutableArray<LocomotiveSpeedTiming> timings)
    {
        // A direction counts as measured only with exactly three timings. Coverage reports the
        // first and last step, so steps 20, 60, 100 give "Forward steps 20 to 100."
        return timings.IsDefaultOrEmpty || timings.Length != 3
            ? direction + " unmeasured."
            : direction + " steps " + timings[0].Step.ToString(CultureInfo.CurrentCulture) +
              " to " + timings[^1].Step.ToString(CultureInfo.CurrentCulture) + ".";
    }

    private static string DirectionTimings(
        string direction,
        ImmutableArray<LocomotiveSpeedTiming> timings)
    {
        if (timings.IsDefaultOrEmpty || timings.Length != 3)
            return direction + " unmeasured.";
        var builder = new System.Text.StringBuilder(direction + ":");
        foreach (var timing in timings)
        {
            builder
                .Append(" step ")
                .Append(timing.Step.ToString(CultureInfo.CurrentCulture))
                .Append(", ")
                .Append(timing.DistanceMm.ToString(CultureInfo.CurrentCulture))
                .Append(" mm, ")
                .Append(timing.ElapsedSeconds.ToString(CultureInfo.CurrentCulture))
                .Append(" s;");
        }
        // Each entry ends in ";", and the last one is swapped for a period, as in "Forward: step
        // 20, 120 mm, 2.5 s; step 60, 120 mm, 1.1 s."
        return builder.ToString().TrimEnd(';') + ".";
    }
}

public sealed record HardwareBlockFeedbackRow(
    HardwareBlockFeedback Source,
    string ConnectionName)
{
    public string Name => Source.Name;
    public string Kind => Source.Kind;
    /// <summary>
    /// Without a connection id, neither ConnectionName nor DetectorAddress is shown.
    /// </summary>
    public string Detector => Source.ConnectionId is null
        ? "No detector configured"
        : ConnectionName + " / " + Source.DetectorAddress;
    public string State => Source.State switch
    {
        "occupied" => "Occupied",
        "clear" => "Clear",
        _ => "Unknown"
    };
    /// <summary>
    /// The brush follows the same state codes as State, so unknown states are grey.
    /// </summary>
    public Avalonia.Media.IBrush StateBrush => Source.State switch
    {
        "occupied" => Avalonia.Media.Brushes.Gold,
        "clear" => Avalonia.Media.Brushes.LightGreen,
        _ => Avalonia.Media.Brushes.LightGray
    };
    public string Hold => Source.HoldText;
    /// <summary>
    /// Hold text that is only whitespace counts as not held.
    /// </summary>
    public bool IsHeld => !string.IsNullOrWhiteSpace(Source.HoldText);
    /// <summary>
    /// The "u" pattern writes a sortable time with a trailing Z and does not convert the value
    /// first.
    /// </summary>
    public string Changed => Source.LastChangedAtUtc is { } time
        ? "Changed " + time.ToString("u")
        : "No confirmed change time";
}
