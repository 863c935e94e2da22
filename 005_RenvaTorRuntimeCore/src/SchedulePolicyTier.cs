namespace RenvaTor.Runtime.Core;

public enum SchedulePolicyTier
{
    Imported,
    ImportedShared,
    LayoutDefault,
    Owner,
    Product,
    ProductDefault,
    Schedule,
    ScheduleSpecific,
    StatedOnSchedule,
}
