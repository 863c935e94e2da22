namespace RenvaTor.Runtime.Core;

/// <summary>
/// The three tiers that NativeRulePolicyTiers folds (schedule, then owner, then product); the
/// schedule-policy and marker-practice rules name them in their own words.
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
