using System.Numerics;

namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Semantic category for an annotation pin. Only <see cref="CameraShot"/> drives
/// behavior (it carries a viewport bookmark that can be captured and restored);
/// the rest are organizational and share the same lifecycle.
/// </summary>
public enum AnnotationKind
{
    Pin,
    Waypoint,
    Question,
    Note,
    CameraShot,
    Flag,
    Label,
    Viewpoint,
}

/// <summary>
/// A named marker placed on the terrain and persisted alongside the project it
/// annotates. Collaborators use annotations to direct attention to a location —
/// a pin marks a spot of interest, a question flags something to review, and a
/// camera shot records a saved viewport they can be flown back to.
/// </summary>
/// <remarks>
/// Positions are normalized UV coordinates (0..1) rather than world units, so an
/// annotation stays pinned to the same feature even as the terrain's world
/// dimensions change.
/// </remarks>
public sealed class Annotation
{
    private Guid fId;
    private AnnotationKind fKind;
    private string fName;
    private string fDescription;
    private Vector2 fUV;
    private float fHeightOffsetMeters;
    private string fIcon;
    private string fColor;
    private bool fVisible;
    private CameraBookmark fCamera;

    public Guid Id
    {
        get => fId;
        set => fId = value;
    }

    public AnnotationKind Kind
    {
        get { return fKind; }
        set { fKind = value; }
    }

    public string Name
    {
        get { return fName; }
        set { fName = value; }
    }

    public string Description
    {
        get { return fDescription; }
        set { fDescription = value; }
    }

    public Vector2 UV
    {
        get { return fUV; }
        set { fUV = value; }
    }

    public float HeightOffsetMeters
    {
        get { return fHeightOffsetMeters; }
        set { fHeightOffsetMeters = value; }
    }

    public string Icon
    {
        get { return fIcon; }
        set { fIcon = value; }
    }

    public string Color
    {
        get { return fColor; }
        set { fColor = value; }
    }

    public bool Visible
    {
        get { return fVisible; }
        set { fVisible = value; }
    }

    public CameraBookmark Camera
    {
        get { return fCamera; }
        set { fCamera = value; }
    }

    /// <summary>
    /// A copy of this annotation with a fresh <see cref="Id"/> and a copy of
    /// any camera bookmark, so the duplicate is independent of this one.
    /// </summary>
    public Annotation Clone()
    {
        // The id is fresh, so the copy never collides with the source. The camera is cloned
        // separately so later edits to one bookmark don't touch the other.
        return new Annotation
        {
            Id = Guid.NewGuid(),
            Kind = Kind,
            Name = Name + " (Copy)",
            Description = Description,
            UV = UV,
            HeightOffsetMeters = HeightOffsetMeters,
            Icon = Icon,
            Color = Color,
            Visible = Visible,
            Camera = Camera?.Clone()
        };
    }

    public Annotation()
    {
        fId = Guid.NewGuid();
        fName = "Annotation";
        fDescription = "";
        // New annotations start at the centre of the terrain (UV 0.5, 0.5), visible, with the
        // default pin icon and colour.
        fUV = new Vector2(0.5f, 0.5f);
        fIcon = "Pin";
        fColor = "#E85D04";
        fVisible = true;
    }
}

/// <summary>
/// A saved viewport a <see cref="AnnotationKind.CameraShot"/> annotation flies
/// back to: where the camera stood, what it looked at, and which projection
/// (orthographic/perspective) produced the view.
/// </summary>
public sealed class CameraBookmark
{
    private Vector3 fPosition;
    private Vector3 fTarget;
    /// <summary>
    /// Identity means no rotation when nothing has been captured. New bookmarks default to a
    /// 42-degree field of view and the "Orthographic" mode.
    /// </summary>
    private Quaternion fOrientation = Quaternion.Identity;
    private float fFieldOfViewDegrees = 42;
    private float fOrbitDistance;
    private string fMode = "Orthographic";

    public Vector3 Position
    {
        get { return fPosition; }
        set { fPosition = value; }
    }

    public Vector3 Target
    {
        get { return fTarget; }
        set { fTarget = value; }
    }

    public Quaternion Orientation
    {
        get { return fOrientation; }
        set { fOrientation = value; }
    }

    public float FieldOfViewDegrees
    {
        get { return fFieldOfViewDegrees; }
        set { fFieldOfViewDegrees = value; }
    }

    public float OrbitDistance
    {
        get { return fOrbitDistance; }
        set { fOrbitDistance = value; }
    }

    public string Mode
    {
        get { return fMode; }
        set { fMode = value; }
    }

    public CameraBookmark Clone()
    {
        // A shallow copy is enough: every field is a value type or an immutable string.
        return (CameraBookmark)MemberwiseClone();
    }
}

/// <summary>
/// The on-disk shape of an annotations list: a version for forward-compatible
/// additions and the pins themselves, ordered as the user arranged them.
/// </summary>
public sealed class AnnotationData
{
    /// <summary>
    /// New data is written as version 1.
    /// </summary>
    private int fVersion = 1;
    private List<Annotation> fItems = new();

    public int Version
    {
        get { return fVersion; }
        set { fVersion = value; }
    }

    public List<Annotation> Items
    {
        get { return fItems; }
        set { fItems = value; }
    }
}

/// <summary>
/// Orchestrates annotation lifecycle on top of the <see cref="AnnotationStore"/>
/// data layer: persisting a snapshot of the viewport camera alongside a new
/// camera-shot pin, and "activating" an existing pin by either restoring that
/// snapshot or simply navigating to its UV position.
/// </summary>
/// <remarks>
/// Kept as a UI-agnostic seam rather than wiring straight into the viewport or the
/// page: <see cref="CaptureCamera"/>, <see cref="RestoreCamera"/>, and
/// <see cref="NavigateToUV"/> are hooks the host wires up, so none of this logic
/// depends on which viewport implementation (or none, in a headless context) is
/// actually hosting it.
/// </remarks>
public sealed partial class AnnotationController
{
    private readonly AnnotationStore fStore;
    private Func<CameraBookmark> fCaptureCamera;
    private Action<CameraBookmark> fRestoreCamera;
    private Action<Vector2> fNavigateToUV;
    private Guid? fSelectedId;

    public AnnotationStore Store => fStore;

    public Func<CameraBookmark> CaptureCamera
    {
        get { return fCaptureCamera; }
        set { fCaptureCamera = value; }
    }

    public Action<CameraBookmark> RestoreCamera
    {
        get { return fRestoreCamera; }
        set { fRestoreCamera = value; }
    }

    public Action<Vector2> NavigateToUV
    {
        get { return fNavigateToUV; }
        set { fNavigateToUV = value; }
    }

    public event Action<Guid?> SelectionChanged;

    /// <summary>
    /// The currently selected annotation, or null when nothing's selected.
    /// </summary>
    public Guid? SelectedId
    {
        get { return fSelectedId; }
        private set { fSelectedId = value; }
    }

    public AnnotationController( AnnotationStore store )
    {
        fStore = store;
    }

    /// <summary>
    /// Adds an annotation at the given UV. A <see cref="AnnotationKind.CameraShot"/>
    /// kind captures the current viewport camera (via <see cref="CaptureCamera"/>)
    /// in the same step, so the saved shot reflects exactly what the user is
    /// looking at right now; other kinds are plain position markers.
    /// </summary>
    public Annotation Create(AnnotationKind kind, Vector2 uv)
    {
        var item = Store.Add(kind, uv);
        // With no capture hook set, the camera shot is still created, but with a null Camera;
        // Activate then falls back to navigating by UV.
        if (kind == AnnotationKind.CameraShot && CaptureCamera != null)
            Store.Update(item.Id, a => a.Camera = CaptureCamera());
        // Selection happens after the camera update, so SelectionChanged handlers already see the
        // captured bookmark.
        Select(item.Id);
        return item;
    }

    /// <summary>
    /// Copies an existing annotation (new <see cref="Annotation.Id"/>,
    /// <c>" (Copy)"</c> name suffix) via <see cref="Annotation.Clone"/> and stores
    /// the copy, selecting it. Throws if <paramref name="id"/> isn't an
    /// existing annotation.
    /// </summary>
    public Annotation Duplicate( Guid id )
    {
        // The clone is taken from the stored instance, so its camera is an independent copy.
        var source = Store.Find(id) ?? throw new InvalidOperationException("Annotation not found");
        var copy = source.Clone();
        Store.Add(copy);
        Select(copy.Id);
        return copy;
    }

    /// <summary>
    /// Selects an annotation (if it exists), then "activates" it: a
    /// <see cref="AnnotationKind.CameraShot"/> annotation with a captured bookmark
    /// restores that exact viewport via <see cref="RestoreCamera"/>; every other
    /// case (including a camera shot with no bookmark yet) falls back to just
    /// navigating to its UV via <see cref="NavigateToUV"/>.
    /// </summary>
    public void Activate( Guid id )
    {
        var item = Store.Find(id);
        // An unknown id is ignored, and the selection does not change.
        if (item == null)
            return;
        Select(id);
        if (item.Kind == AnnotationKind.CameraShot && item.Camera != null)
            RestoreCamera?.Invoke(item.Camera.Clone());
        else
            NavigateToUV?.Invoke(item.UV);
    }

    /// <summary>
    /// Re-captures the current viewport camera into an existing
    /// <see cref="AnnotationKind.CameraShot"/> annotation. Unlike
    /// <see cref="Create"/>, which stamps the camera in the same step it creates
    /// the pin, this re-records the view afterwards — it only applies to camera
    /// shots, since every other kind has no bookmark to overwrite. Throws if the
    /// annotation isn't a camera shot.
    /// </summary>
    public void UpdateCamera( Guid id )
    {
        // With no capture hook, this returns before the kind check, so a non-camera annotation
        // does not throw in that case.
        if (CaptureCamera == null)
            return;
        Store.Update(id, a =>
        {
            // The check runs inside the update callback, so the throw comes out of Store.Update
            // for the annotation found there.
            if (a.Kind != AnnotationKind.CameraShot)
                throw new InvalidOperationException("Only camera shot annotations have viewport bookmarks");
            a.Camera = CaptureCamera();
        });
    }
}
