namespace DalsaTec.Gaea.Engine.Fx;

public sealed partial class AnnotationController
{
    /// <summary>Makes <paramref name="id"/> the selection and tells listeners when it changes.</summary>
    public void Select(Guid? id)
    {
        if (SelectedId == id) return;
        SelectedId = id;
        SelectionChanged?.Invoke(id);
    }

    /// <summary>Removes <paramref name="id"/> from the store; a deleted selection is cleared.</summary>
    public void Delete(Guid id)
    {
        if (Store.Remove(id) && SelectedId == id) Select(null);
    }
}
