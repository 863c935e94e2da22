namespace NorraTia.RenvaTor.Rendering;

/// <summary>
/// Other covers every block state that is neither occupied nor reserved.
/// </summary>
public enum TrainTagBlockState { Other, Occupied, Reserved, }

/// <summary>
/// Arrow style drawn on a train tag. None draws no arrow.
/// </summary>
public enum TrainTagArrowStyle { None, Solid, Hollow, }
