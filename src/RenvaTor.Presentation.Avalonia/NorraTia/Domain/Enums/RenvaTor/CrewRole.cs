namespace NorraTia.Domain.Enums.RenvaTor;

/// <summary>A shared crew role; the member names are the canonical crew role names of the pairing contract.</summary>
public enum CrewRole
{
    Engineer,
    Conductor,
    Brakeman,
    Fireman,
    Dispatcher,
    Yardmaster,
    TowerOperator,
    CrewCaller,
}
