/*
 * Keeps an ordered in-memory list of annotations, normalises each one as it enters, and raises
 * Changed after each mutation with the change kind and the affected id. Add rejects an empty or
 * repeated id, and every path that sets a UV runs it through Clamp. ToData and LoadData copy
 * annotations field by field, so saved data and the live list never share instances. LoadData
 * replaces the whole list, issues fresh ids for empty or repeated ones, and raises Cleared. ToJson
 * and FromJson wrap those two methods with Newtonsoft.Json.
 */
using System.Numerics;
using Newtonsoft.Json;

namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// In-memory owner of a terrain's annotations. Every edit raises Changed.
/// </summary>
public sealed class AnnotationStore
{
	private readonly List<Annotation> items = new();
	public IReadOnlyList<Annotation> Items => items;
	public event Action<AnnotationChange> Changed;

	public Annotation Find(Guid id) => items.FirstOrDefault(a => a.Id == id);

	public Annotation Add(AnnotationKind kind, Vector2 uv, string name = null)
	{
		// If no name is given, Name falls back to the enum name of the kind.
		var a = new Annotation
		{
			Kind = kind, UV = Clamp(uv), Name = name ?? kind.ToString(),
			Icon = "Pin",
		};
		Add(a);
		return a;
	}

	public void Add(Annotation a)
	{
		ArgumentNullException.ThrowIfNull(a);
		// An empty or repeated id throws before the list is touched, so no event fires.
		if (a.Id == Guid.Empty || Find(a.Id) is not null)
			throw new ArgumentException("Annotation id must be set and unique.", nameof(a));
		a.UV = Clamp(a.UV);
		items.Add(a);
		Changed?.Invoke(new AnnotationChange(AnnotationChangeKind.Added, a.Id));
	}

	/// <summary>Applies a property edit and fires Updated.</summary>
	public void Update(Guid id, Action<Annotation> edit)
	{
		var a = Find(id) ?? throw new KeyNotFoundException($"No annotation {id}.");
		// The edit runs on the live instance. If it throws, its partial changes remain, but there
		// is no clamp and no event.
		edit(a);
		// Clamping after the edit covers any UV the callback set, including the one Move passes
		// in.
		a.UV = Clamp(a.UV);
		Changed?.Invoke(new AnnotationChange(AnnotationChangeKind.Updated, id));
	}

	/// <summary>Updates only the UV.</summary>
	public void Move(Guid id, Vector2 uv) => Update(id, a => a.UV = uv);

	public bool Remove(Guid id)
	{
		var a = Find(id);
		// An unknown id returns false and raises no event.
		if (a is null) return false;
		items.Remove(a);
		Changed?.Invoke(new AnnotationChange(AnnotationChangeKind.Removed, id));
		return true;
	}

	public void Clear()
	{
		items.Clear();
		// Guid.Empty stands for "no single annotation", since the whole list changed.
		Changed?.Invoke(new AnnotationChange(AnnotationChangeKind.Cleared, Guid.Empty));
	}

	public AnnotationData ToData() => new() { Items = items.Select(CloneWithId).ToList() };

	public void LoadData(AnnotationData data)
	{
		items.Clear();
		var ids = new HashSet<Guid>();
		// Null data or a null Items list loads as an empty store.
		foreach (var a in data?.Items ?? new List<Annotation>())
		{
			if (a is null) continue;
			var copy = CloneWithId(a);
			// An empty id gets a new Guid, and so does any repeated id. For loaded ids A, B, A,
			// the third item gets a new Guid.
			if (copy.Id == Guid.Empty || !ids.Add(copy.Id)) copy.Id = Guid.NewGuid(); // de-dupe
			copy.UV = Clamp(copy.UV);
			items.Add(copy);
		}
		// One Cleared event is raised instead of one Added per item, so listeners must reread the
		// whole list.
		Changed?.Invoke(new AnnotationChange(AnnotationChangeKind.Cleared, Guid.Empty));
	}

	public string ToJson() => JsonConvert.SerializeObject(ToData(), Formatting.Indented);
	/// <summary>
	/// JSON "null" deserializes to null, which LoadData treats as an empty store.
	/// </summary>
	public void FromJson(string json) => LoadData(JsonConvert.DeserializeObject<AnnotationData>(json));

	/// <summary>
	/// Copies each listed property. Camera is copied through its Clone, and a null camera stays
	/// null.
	/// </summary>
	private static Annotation CloneWithId(Annotation a) => new()
	{
		Id = a.Id, Kind = a.Kind, Name = a.Name, Description = a.Description, UV = a.UV,
		HeightOffsetMeters = a.HeightOffsetMeters, Icon = a.Icon, Color = a.Color,
		Visible = a.Visible, Camera = a.Camera?.Clone(),
	};

	// UV is 0..1 in both axes; non-finite components fall back to the centre.
	private static Vector2 Clamp(Vector2 uv) => new(
		float.IsFinite(uv.X) ? Math.Clamp(uv.X, 0f, 1f) : 0.5f,
		float.IsFinite(uv.Y) ? Math.Clamp(uv.Y, 0f, 1f) : 0.5f);
}
