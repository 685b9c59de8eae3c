/*
 * Keeps the working list of map annotations and reports each change through the Changed event.
 * Add, Update, Move, Remove and Clear change the list, then raise one event per call. LoadData
 * raises a single Reset instead of one event per item. Every entry path clamps UV into 0..1 and
 * requires non-empty, unique ids. ToData and LoadData work on copies, so persisted objects never
 * share Annotation instances with the live list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Owns the annotation list and the change protocol; produces the persisted form and resolves
/// it back into working objects.
/// </summary>
public sealed class AnnotationStore
{
	private readonly List<Annotation> items = new List<Annotation>();

	public IReadOnlyList<Annotation> Items
	{
		get
		{
			return items;
		}
	}

	/// <summary>
	/// Raised only after the list has changed; Reset carries Guid.Empty because it covers the whole
	/// list.
	/// </summary>
	public event Action<AnnotationChange> Changed;

	public Annotation Find(Guid id)
	{
		return items.FirstOrDefault((Annotation a) => a.Id == id);
	}

	/// <summary>
	/// Builds an annotation with clamped UV, the kind's enum name when name is null, and an icon
	/// picked by kind, with a fallback for other kinds. Id is not set here, so the value Annotation
	/// starts with must be non-empty or the other Add throws.
	/// </summary>
	public Annotation Add(AnnotationKind kind, Vector2 uv, string name = null)
	{
		Annotation item = new Annotation
		{
			Kind = kind,
			UV = Clamp(uv),
			Name = (name ?? kind.ToString()),
			Icon = kind switch
			{
				AnnotationKind.Flag => StringTable.Lookup(15559),
				AnnotationKind.Viewpoint => StringTable.Lookup(15564),
				AnnotationKind.Label => StringTable.Lookup(15522),
				_ => StringTable.Lookup(15702)
			}
		};
		Add(item);
		return item;
	}

	public void Add(Annotation a)
	{
		ArgumentNullException.ThrowIfNull(a, StringTable.Lookup(15719));
		// Empty or already-present ids are rejected before anything changes, which keeps Find's
		// first-match lookup unambiguous.
		if (a.Id == Guid.Empty || Find(a.Id) != null)
		{
			throw new ArgumentException(StringTable.Lookup(16022), StringTable.Lookup(15719));
		}
		// The caller's own object is stored, so its UV is clamped in place.
		a.UV = Clamp(a.UV);
		items.Add(a);
		this.Changed?.Invoke(new AnnotationChange(AnnotationChangeKind.Added, a.Id));
	}

	/// <summary>
	/// Runs edit on the stored object, then re-clamps UV so an edit cannot leave it outside 0..1.
	/// Updated is raised even when edit changed nothing. If edit throws, its partial changes stay
	/// and no event is raised.
	/// </summary>
	public void Update(Guid id, Action<Annotation> edit)
	{
		Annotation annotation = Find(id);
		if (annotation == null)
		{
			throw new KeyNotFoundException($"{StringTable.Lookup(15900)}{id}{StringTable.Lookup(131)}");
		}
		Annotation annotation2 = annotation;
		edit(annotation2);
		annotation2.UV = Clamp(annotation2.UV);
		this.Changed?.Invoke(new AnnotationChange(AnnotationChangeKind.Updated, id));
	}

	/// <summary>
	/// Goes through Update, so a move gets the same clamping, missing-id exception and Updated
	/// event.
	/// </summary>
	public void Move(Guid id, Vector2 uv)
	{
		Update(id, delegate(Annotation a)
		{
			a.UV = uv;
		});
	}

	/// <summary>
	/// Returns false and raises nothing when the id is unknown.
	/// </summary>
	public bool Remove(Guid id)
	{
		Annotation annotation = Find(id);
		if (annotation == null)
		{
			return false;
		}
		items.Remove(annotation);
		this.Changed?.Invoke(new AnnotationChange(AnnotationChangeKind.Removed, id));
		return true;
	}

	public void Clear()
	{
		// Reset is raised even when the list was already empty.
		items.Clear();
		this.Changed?.Invoke(new AnnotationChange(AnnotationChangeKind.Reset, Guid.Empty));
	}

	public AnnotationData ToData()
	{
		// Each item is copied by CloneWithId, so edits to the returned data do not reach the
		// store.
		return new AnnotationData
		{
			Items = items.Select(CloneWithId).ToList()
		};
	}

	public void LoadData(AnnotationData data)
	{
		// The old list is dropped first; null data or a null Items list leaves the store empty.
		items.Clear();
		HashSet<Guid> seen = new HashSet<Guid>();
		foreach (Annotation item in data?.Items ?? new List<Annotation>())
		{
			if (item != null)
			{
				Annotation a = CloneWithId(item);
				// A missing or repeated id gets a fresh Guid, and the first occurrence keeps its
				// id; ids A, A, empty load as A, new, new.
				if (a.Id == Guid.Empty || !seen.Add(a.Id))
				{
					a.Id = Guid.NewGuid();
				}
				a.UV = Clamp(a.UV);
				items.Add(a);
			}
		}
		this.Changed?.Invoke(new AnnotationChange(AnnotationChangeKind.Reset, Guid.Empty));
	}

	public string ToJson()
	{
		return Newtonsoft.Json.JsonConvert.SerializeObject(ToData(), Newtonsoft.Json.Formatting.Indented);
	}

	public void FromJson(string json)
	{
		LoadData(Newtonsoft.Json.JsonConvert.DeserializeObject<AnnotationData>(json));
	}

	/// <summary>
	/// Copies every field and keeps the id; Camera gets its own Clone, so the copy does not share
	/// it.
	/// </summary>
	private static Annotation CloneWithId(Annotation a)
	{
		return new Annotation
		{
			Id = a.Id,
			Kind = a.Kind,
			Name = a.Name,
			Description = a.Description,
			UV = a.UV,
			HeightOffsetMeters = a.HeightOffsetMeters,
			Icon = a.Icon,
			Color = a.Color,
			Visible = a.Visible,
			Camera = a.Camera?.Clone()
		};
	}

	/// <summary>
	/// Non-finite components become 0 and others are clamped to 0..1; (1.5, NaN) becomes (1, 0).
	/// </summary>
	private static Vector2 Clamp(Vector2 uv)
	{
		return new Vector2(float.IsFinite(uv.X) ? Math.Clamp(uv.X, 0f, 1f) : 0f, float.IsFinite(uv.Y) ? Math.Clamp(uv.Y, 0f, 1f) : 0f);
	}
}
