namespace NorraTia.Domain.Enums.RenvaTor;

/// <summary>Whether a control host is in service; stored by member name.</summary>
public enum OperationalStatus
{
    InService,
    OutOfService,
}
