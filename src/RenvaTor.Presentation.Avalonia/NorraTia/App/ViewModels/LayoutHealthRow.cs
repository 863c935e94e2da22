using System;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

// One "Check a train" row of the Layout health dialog: which train, and the one automatic answer
// about it — the blocker's own title doubles as that answer, and BlockName says where it sits.
public sealed class LayoutHealthRow
{
    public LayoutHealthRow(TrainMovementDiagnosis diagnosis)
    {
        Diagnosis = diagnosis;
        // A diagnosis with no blocking check gets an empty answer title, not null. Unlike the
        // dialog, this ignores Moving, so a moving train with a blocking index still shows that
        // title.
        var check = diagnosis.FirstBlocking is { } index ? diagnosis.Checks[index] : null;
        AnswerTitle = check?.Title ?? string.Empty;
    }

    public TrainMovementDiagnosis Diagnosis { get; }

    public Guid TrainId => Diagnosis.TrainId;

    public string TrainName => Diagnosis.TrainName;

    public string? BlockName => Diagnosis.BlockName;

    public bool HasBlockName => !string.IsNullOrWhiteSpace(Diagnosis.BlockName);

    public string AnswerTitle { get; }

    public string Summary => Diagnosis.Summary;
}
