namespace RenvaTor.Runtime.Core;

/// <summary>
/// The three tiers NativeRulePolicyTiers folds (schedule, then owner, then product). The schedule
/// policy and the marker practice name them in their own words; those names are the same tiers.
/// </summary>
public enum SchedulePolicyTier
{
    Schedule,
    Owner,
    Product,
    StatedOnSchedule = Schedule,
    ScheduleSpecific = Schedule,
    Imported = Owner,
    ImportedShared = Owner,
    LayoutDefault = Product,
    ProductDefault = Product,
}
