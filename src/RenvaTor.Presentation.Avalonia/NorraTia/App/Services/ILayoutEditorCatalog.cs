using NorraTia.App.TrackEditor.Model;

namespace NorraTia.App.Services;

/// <summary>Selected-layout editor document boundary populated by Studio catalog reads.</summary>
public interface ILayoutEditorCatalog
{
    /// <summary>Gets the selected saved layout as a canvas document; callers must check <see cref="EditorDocumentModel.HasContent"/> before opening.</summary>
    Task<EditorDocumentModel> GetDocumentAsync(Guid layoutId, CancellationToken cancellationToken = default);
}
