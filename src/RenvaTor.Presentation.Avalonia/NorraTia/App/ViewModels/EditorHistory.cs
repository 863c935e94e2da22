namespace NorraTia.App.ViewModels;

/// <summary>
/// The editor's undo and redo stacks, bounded to a number of steps. Operations recorded between
/// <see cref="BeginTransaction"/> and <see cref="CommitTransaction"/> undo and redo as one step.
/// </summary>
public sealed class EditorHistory
{
    private readonly int _capacity;
    private readonly LinkedList<EditorOperation> _undo = new();
    private readonly Stack<EditorOperation> _redo = new();
    private List<EditorOperation>? _transaction;

    public EditorHistory(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _capacity = capacity;
    }

    public bool CanUndo => _undo.Count > 0;

    public bool CanRedo => _redo.Count > 0;

    /// <summary>Records a step that has already been applied; a new step drops what could be redone.</summary>
    public void Record(EditorOperation operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        if (_transaction is not null)
        {
            _transaction.Add(operation);
            return;
        }

        Push(operation);
    }

    public void BeginTransaction() => _transaction ??= new List<EditorOperation>();

    /// <summary>Closes the open transaction as one step; an empty one records nothing.</summary>
    public void CommitTransaction()
    {
        var steps = _transaction;
        _transaction = null;
        if (steps is null || steps.Count == 0) return;
        Push(steps.Count == 1 ? steps[0] : Combine(steps));
    }

    /// <summary>The step to revert, moved onto the redo stack; null when there is none.</summary>
    public EditorOperation? Undo()
    {
        if (_undo.Last is not { } last) return null;
        _undo.RemoveLast();
        _redo.Push(last.Value);
        return last.Value;
    }

    /// <summary>The step to apply again, moved back onto the undo stack; null when there is none.</summary>
    public EditorOperation? Redo()
    {
        if (!_redo.TryPop(out var operation)) return null;
        _undo.AddLast(operation);
        return operation;
    }

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
        _transaction = null;
    }

    private void Push(EditorOperation operation)
    {
        _undo.AddLast(operation);
        _redo.Clear();
        while (_undo.Count > _capacity)
            _undo.RemoveFirst();
    }

    // Forward in recorded order, back in reverse order.
    private static EditorOperation Combine(IReadOnlyList<EditorOperation> steps) => new(
        steps[0].Label,
        () => { foreach (var step in steps) step.ApplyScene(); },
        () => { for (var i = steps.Count - 1; i >= 0; i--) steps[i].RevertScene(); },
        async writer => { foreach (var step in steps) await step.ApplyPersist(writer); },
        async writer => { for (var i = steps.Count - 1; i >= 0; i--) await steps[i].RevertPersist(writer); });
}
