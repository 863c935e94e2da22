/*
 * Carries one panel decision about an item, as an immutable record that deconstructs in
 * constructor order.
 */
using System;

namespace RenvaTor.Runtime.Contracts;
public sealed record CloudPanelDecisionRequest
{
    /// <summary>
    /// No argument is validated; strings and the Guid are stored as given, and Note is null when
    /// omitted.
    /// </summary>
    public CloudPanelDecisionRequest(string RoleKey, string Decision, Guid ItemId, string Tag, string? Note = null)
    {
        this.RoleKey = RoleKey;
        this.Decision = Decision;
        this.ItemId = ItemId;
        this.Tag = Tag;
        this.Note = Note;
    }
    public string RoleKey { get; init; }
    public string Decision { get; init; }
    public Guid ItemId { get; init; }
    public string Tag { get; init; }
    public string? Note { get; init; }

    public void Deconstruct(out string RoleKey, out string Decision, out Guid ItemId, out string Tag, out string? Note)
    {
        RoleKey = this.RoleKey;
        Decision = this.Decision;
        ItemId = this.ItemId;
        Tag = this.Tag;
        Note = this.Note;
    }
}
