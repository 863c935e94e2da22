/*
 * Groups a train's occupied track spans with its engineless cuts and the cuts' conductor
 * equipment, each as an immutable array.
 */
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed record NativePhysicalPassengerBodyContext(ImmutableArray<NativeSimulationTrackSpan> TrainFootprint, ImmutableArray<NativeEnginelessTrain> Cuts, ImmutableArray<SimulationConductorEquipment> CutEquipment);
