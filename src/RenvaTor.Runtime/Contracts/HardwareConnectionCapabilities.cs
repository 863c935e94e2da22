using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Pure driver control capability contract and saved-flag reconciliation.</summary>
public static class HardwareConnectionCapabilities
{
  /// <summary>Bit flags exactly matching the v2 hardware connection row.</summary>
  [Flags]
  public enum Capability
  {
    None = 0,
    TrackPower = 1,
    LocoControl = 2,
    TurnoutControl = 4,
    Detection = 8,
    SignalControl = 16,
    RailCom = 32,
    Programming = 64
  }

  private const Capability P = Capability.TrackPower;
  private const Capability L = Capability.LocoControl;
  private const Capability T = Capability.TurnoutControl;
  private const Capability D = Capability.Detection;
  private const Capability S = Capability.SignalControl;
  private const Capability R = Capability.RailCom;
  private const Capability C = Capability.Programming;

  /// <summary>Every driver-control capability bit.</summary>
  public const Capability All = P | L | T | D | S | R | C;

  /// <summary>Authored per-driver defaults and unchangeable hard limits.</summary>
  public sealed record Profile(
    string DriverType,
    Capability Defaults,
    Capability HardLimits,
    bool IsReceiveOnly)
  {
    /// <summary>Capabilities the operator may explicitly disable or enable.</summary>
    public Capability Allowed => All & ~HardLimits;
  }

  private const Capability Outbound = P | L | T | S | C;
  private const Capability OccupancyOnlyLimits = P | L | T | S | R | C;

  private static readonly ImmutableDictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.Ordinal)
  {
    ["LocoNet"] = "LOCONET",
    ["DccEx"] = "DCC_EX",
    ["XpressNet"] = "XPRESSNET",
    ["ECoS"] = "ESU",
    ["Marklin"] = "MAERKLIN",
    ["EasyDcc"] = "EASYDCC",
    ["Selectrix"] = "SELECTRIX",
    ["WiThrottle"] = "WITHROTTLE",
    ["S88"] = "HSI88",
    ["Digikeijs"] = "Z21",
  }.ToImmutableDictionary(StringComparer.Ordinal);

  /// <summary>The v2 driver identifiers in their authored order.</summary>
  public static ImmutableArray<Profile> Profiles { get; } = ImmutableArray.Create(
    new Profile("Z21", P | L | T | D | R | C, Capability.None, false),
    new Profile("LOCONET", P | L | T | D | S | C, R, false),
    new Profile("NCE", P | L | T | D | C, Capability.None, false),
    new Profile("DCC_EX", P | L | T | D | S | C, Capability.None, false),
    new Profile("XPRESSNET", P | L | T | D | C, R, false),
    new Profile("ESU", P | L | T | D | R | C, Capability.None, false),
    new Profile("MAERKLIN", P | L | T | D, R | C, false),
    new Profile("LCC", L | T | D | S | C, P | R, false),
    new Profile("EASYDCC", P | L | T, D | R | C, false),
    new Profile("CBUS", L | T | D | S, P | R | C, false),
    new Profile("SELECTRIX", L | T | D, P | R | C, false),
    new Profile("WITHROTTLE", L | T, P | D | R | C, false),
    new Profile("JMRI", P | L | T | D, Capability.None, false),
    new Profile("HSI88", D, OccupancyOnlyLimits, true),
    new Profile("SPROG", P | C, L | T | D | S, false),
    new Profile("SIMULATOR", P | L | T | D | S | C, R, false),
    new Profile("BIDIB", P | L | T | D | R | C, Capability.None, false),
    new Profile("BIDIB_FEEDBACK", D, P | L | T | S | C, true),
    new Profile("LOCONET_BDL", D, P | L | T | S | R | C, true),
    new Profile("MQTT", D, P | L | T | S | R | C, true));

  /// <summary>True when the driver resolves to the WiThrottle input server.</summary>
  public static bool IsHostedInputServer(string driver) => Find(driver)?.DriverType == "WITHROTTLE";

  /// <summary>Finds a profile by exact identifier or one preserved display alias.</summary>
  public static Profile? Find(string driver)
  {
    // A null or blank driver becomes an empty key, which matches no profile, so Find returns null
    // instead of throwing.
    var key = driver?.Trim() ?? "";
    // Alias matching is ordinal and case-sensitive. Identifiers that are not aliases pass through
    // unchanged and must match a DriverType exactly.
    if (Aliases.TryGetValue(key, out var canonical)) { key = canonical; }
    // The first matching profile wins, so DriverType values must stay unique within Profiles.
    return Profiles.FirstOrDefault(profile => profile.DriverType == key);
  }

  /// <summary>Reads the seven authored boolean labels' capability meanings.</summary>
  public static Capability Read(HardwareConnectionSettings settings) => (settings.CanTrackPower ? Capability.TrackPower : 0)
    | (settings.CanLocoControl ? Capability.LocoControl : 0)
    | (settings.CanTurnoutControl ? Capability.TurnoutControl : 0)
    | (settings.CanDetection ? Capability.Detection : 0)
    | (settings.CanSignalControl ? Capability.SignalControl : 0)
    | (settings.CanRailCom ? Capability.RailCom : 0)
    | (settings.CanProgramming ? Capability.Programming : 0);

  /// <summary>Writes only the seven authored capability labels.</summary>
  public static HardwareConnectionSettings Apply(HardwareConnectionSettings settings, Capability flags) => settings with
  {
    CanTrackPower = (flags & Capability.TrackPower) != 0,
    CanLocoControl = (flags & Capability.LocoControl) != 0,
    CanTurnoutControl = (flags & Capability.TurnoutControl) != 0,
    CanDetection = (flags & Capability.Detection) != 0,
    CanSignalControl = (flags & Capability.SignalControl) != 0,
    CanRailCom = (flags & Capability.RailCom) != 0,
    CanProgramming = (flags & Capability.Programming) != 0,
  };

  /// <summary>
  /// Applies one complete submit/edit: operator decisions first, profile defaults only for
  /// fields not touched. Never migrates, rewrites the file, opens, disturbs, or repairs anything.
  /// </summary>
  public static Reconciliation? Reconcile(string driver, Decisions decisions, Capability before)
  {
    // An unresolvable driver yields null rather than an empty reconciliation, so callers must
    // handle a missing result.
    var profile = Find(driver); if (profile is null) { return null; }
    // An enable on a hard-limited bit never reaches the result, whatever the operator chose.
    var enabled = decisions.Enabled & profile.Allowed;
    // Enables that hit a hard limit are reported as dropped. Disables on limited bits are not
    // reported, because those bits end up off anyway.
    var dropped = decisions.Enabled & profile.HardLimits;
    // Defaults fill in only bits the operator neither enabled nor disabled, and are masked by
    // Allowed so a hard-limited default never appears. For example, LOCONET with Enabled =
    // SignalControl and Disabled = Programming gives defaulted = TrackPower | LocoControl |
    // TurnoutControl | Detection, and after adds SignalControl back in.
    var defaulted = (profile.Defaults & profile.Allowed) & ~decisions.Enabled & ~decisions.Disabled;
    var after = enabled | defaulted;
    // NewlyEnabled lists only bits switched on relative to before. Bits that were on and are now
    // off show up only as the gap between Before and Result.
    return new Reconciliation(profile.DriverType, before, after, decisions.Enabled, enabled, dropped, after & ~before);
  }

  /// <summary>Saved flags contradicting an unchangeable limit, or null when settings fit.</summary>
  public static string? Refusal(HardwareConnectionSettings settings)
  {
    // Aliases in the saved DriverType resolve here as well, so the limits of the canonical driver
    // are the ones applied.
    var profile = Find(settings.DriverType);
    // An unknown driver has no limits, so Refusal returns null before the profile is dereferenced.
    // The null-forgiving operator on the next check relies on this early return.
    var limits = profile?.HardLimits ?? Capability.None;
    var refused = limits & Read(settings);
    if (refused == Capability.None) { return null; }
    // The shared receive-only code is used only when every refused bit is an outbound control bit.
    // A refused Detection or RailCom bit, for example HSI88 saved with RailCom on, falls through
    // to its own specific code.
    if (profile!.IsReceiveOnly && (refused & ~(Capability.TrackPower | Capability.LocoControl
      | Capability.TurnoutControl | Capability.SignalControl | Capability.Programming)) == 0)
    {
      return "driver_capability_receive_only_control_refused";
    }

    // Only one code is returned: the first refused bit in Order. Order must therefore contain
    // every capability bit, or First throws when a refused bit is missing from it.
    return Order.First(capability => (refused & capability) != 0) switch
    {
      Capability.TrackPower => "driver_capability_track_power_refused",
      Capability.LocoControl => "driver_capability_loco_control_refused",
      Capability.TurnoutControl => "driver_capability_turnout_control_refused",
      Capability.Detection => "driver_capability_detection_refused",
      Capability.SignalControl => "driver_capability_signal_control_refused",
      Capability.RailCom => "driver_capability_railcom_refused",
      Capability.Programming => "driver_capability_programming_refused",
      _ => throw new InvalidOperationException("Unknown capability limit."),
    };
  }

  /// <summary>
  /// This sequence sets both the refusal priority and the order of the labels returned by Names.
  /// Reordering it changes which refusal code wins and how labels are listed on review screens.
  /// </summary>
  private static readonly ImmutableArray<Capability> Order = ImmutableArray.Create(
    Capability.TrackPower, Capability.LocoControl, Capability.TurnoutControl, Capability.Detection,
    Capability.SignalControl, Capability.RailCom, Capability.Programming);

  /// <summary>Human labels for a capability set (stable order, no localization).</summary>
  public static ImmutableArray<string> Names(Capability flags) => Order
    .Where(capability => (flags & capability) != 0)
    .Select(capability => capability switch
    {
      Capability.TrackPower => "track power",
      Capability.LocoControl => "loco control",
      Capability.TurnoutControl => "turnout control",
      Capability.Detection => "detection",
      Capability.SignalControl => "signal control",
      Capability.RailCom => "RailCom",
      Capability.Programming => "CV programming",
      _ => throw new InvalidOperationException("Unknown capability name."),
    })
    .ToImmutableArray();

  /// <summary>The operator's enable and disable decisions for one form. Immutable.</summary>
  public readonly record struct Decisions(Capability Enabled, Capability Disabled)
  {
    /// <summary>Empty decisions (submit without touching the capability heading).</summary>
    public static Decisions None => new(Capability.None, Capability.None);

    /// <summary>Decisions exactly reproducing one saved enabled mask (repair / preview).</summary>
    public static Decisions FromSavedRow(Capability enabled) => new(enabled, All & ~enabled);

    /// <summary>Operator switched a capability on.</summary>
    public Decisions Enable(Capability capability) => new(Enabled | capability, Disabled & ~capability);

    /// <summary>Operator switched a capability off.</summary>
    public Decisions Disable(Capability capability) => new(Enabled & ~capability, Disabled | capability);

    /// <summary>Records one toggle as an enable or a disable.</summary>
    public Decisions Record(Capability capability, bool isOn) => isOn ? Enable(capability) : Disable(capability);
  }

  /// <summary>What a reconciliation produced for the form's before/after/preview review.</summary>
  public sealed record Reconciliation(
    string DriverType,
    Capability Before,
    Capability Result,
    Capability Authored,
    Capability Kept,
    Capability DroppedByLimits,
    Capability NewlyEnabled)
  {
    /// <summary>True when the result equals the flags before reconciliation.</summary>
    public bool ChangesNothing => Before == Result;
  }
}
