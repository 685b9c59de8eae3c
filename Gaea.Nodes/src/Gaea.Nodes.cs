/*
 * Defines a node that turns a set of user parameters into a heightmap, along with the plain
 * settings object it hands to ParametricGenerator. The node's properties hold every setting, and
 * the gizmo callbacks overwrite position, height, rotation and scale from on-screen drags.
 * UpdateUI chooses which properties are visible from the current Mode, Shape and Profile. Build
 * copies every property into a fresh ParametricSettings and has ParametricGenerator produce the
 * map at the context's resolution. It then multiplies that map by the input when one is connected,
 * and commits the result. Two vertical conventions coexist: the 3D gizmo path flips Y, while the
 * 2D gizmo path does not.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Every property is a thin wrapper over a private field with no validation in the setter, so
/// out-of-range values set from code pass straight through to Build.
/// </summary>
[Family("Gradient")]
[Name("Parametric")]
[Toolbox]
[ShortCode("gx")]
[Classification(Classification.Procedural)]
[RequiresBaking]
[Gizmo(GizmoType.HID | GizmoType.Rotate | GizmoType.Scale)]
public class Parametric : Node
{
    /// <summary>
    /// These starting values match the ones ParametricSettings' constructor assigns wherever both
    /// set a value, so a new node and a new settings object agree.
    /// </summary>
    private ParametricMode _mode = ParametricMode.GradientLinear;

    private ParametricShape _shape = ParametricShape.Circle;

    private ParametricProfile _profile = ParametricProfile.Linear;

    private float _scale = 1f;

    private float _aspectRatio = 1f;

    /// <summary>
    /// Held as whole degrees; the 2D gizmo path stores it already normalised into 0 to 359.
    /// </summary>
    private int _rotation;

    private float _height = 1f;

    /// <summary>
    /// The centre is normalised to 0 to 1 and stored in the 2D gizmo's Y direction; GizmoHit and
    /// GetGizmoPosition convert to and from the flipped 3D direction.
    /// </summary>
    private float _x = 0.5f;

    private float _y = 0.5f;

    private int _sides = 4;

    private float _squareness = 4f;

    private int _starPoints = 5;

    private float _innerRadius = 0.5f;

    private float _capsuleLength = 0.5f;

    private float _plateau;

    private float _falloff = 3f;

    private float _bias = 0.5f;

    private float _smoothness = 0.15f;

    private int _steps = 8;

    private float _ringRadius = 0.65f;

    private float _ringWidth = 0.2f;

    private float _craterDepth = 0.5f;

    private float _frequency = 4f;

    private float _twist = 1f;

    private bool _invert;

    private bool _clamp = true;

    [IsPrime]
    [Parameter(Parameters.Group)]
    public ParametricMode Mode
    {
        get
        {
            return _mode;
        }
        set
        {
            _mode = value;
        }
    }

    [Parameter(Parameters.Group)]
    public ParametricShape Shape
    {
        get
        {
            return _shape;
        }
        set
        {
            _shape = value;
        }
    }

    [Parameter(Parameters.Group)]
    public ParametricProfile Profile
    {
        get
        {
            return _profile;
        }
        set
        {
            _profile = value;
        }
    }

    [Parameter(1f, 0.01f, 4f)]
    public float Scale
    {
        get
        {
            return _scale;
        }
        set
        {
            _scale = value;
        }
    }

    [Name("Aspect Ratio")]
    [Parameter(1f, 0.1f, 10f)]
    public float AspectRatio
    {
        get
        {
            return _aspectRatio;
        }
        set
        {
            _aspectRatio = value;
        }
    }

    /// <summary>
    /// Declared as int even though the attribute uses float bounds, so fractional angles from the
    /// gizmo are rounded before they are stored.
    /// </summary>
    [Parameter(0f, 0f, 360f)]
    public int Rotation
    {
        get
        {
            return _rotation;
        }
        set
        {
            _rotation = value;
        }
    }

    [Parameter(1f, 0f, 1f)]
    public float Height
    {
        get
        {
            return _height;
        }
        set
        {
            _height = value;
        }
    }

    [Parameter(0.5f, 0f, 1f)]
    public float X
    {
        get
        {
            return _x;
        }
        set
        {
            _x = value;
        }
    }

    [Parameter(0.5f, 0f, 1f)]
    public float Y
    {
        get
        {
            return _y;
        }
        set
        {
            _y = value;
        }
    }

    [Parameter(4f, 3f, 32f)]
    public int Sides
    {
        get
        {
            return _sides;
        }
        set
        {
            _sides = value;
        }
    }

    [Name("Squareness")]
    [Parameter(4f, 0.25f, 16f)]
    public float Squareness
    {
        get
        {
            return _squareness;
        }
        set
        {
            _squareness = value;
        }
    }

    [Name("Star Points")]
    [Parameter(5f, 3f, 32f)]
    public int StarPoints
    {
        get
        {
            return _starPoints;
        }
        set
        {
            _starPoints = value;
        }
    }

    [Name("Inner Radius")]
    [Parameter(0.5f, 0.05f, 1f)]
    public float InnerRadius
    {
        get
        {
            return _innerRadius;
        }
        set
        {
            _innerRadius = value;
        }
    }

    [Name("Capsule Length")]
    [Parameter(0.5f, 0f, 2f)]
    public float CapsuleLength
    {
        get
        {
            return _capsuleLength;
        }
        set
        {
            _capsuleLength = value;
        }
    }

    [Name("Plateau")]
    [Parameter(0f, 0f, 1f)]
    public float Plateau
    {
        get
        {
            return _plateau;
        }
        set
        {
            _plateau = value;
        }
    }

    [Name("Falloff")]
    [Parameter(3f, 0.1f, 20f)]
    public float Falloff
    {
        get
        {
            return _falloff;
        }
        set
        {
            _falloff = value;
        }
    }

    [Name("Bias")]
    [Parameter(0.5f, 0f, 1f)]
    public float Bias
    {
        get
        {
            return _bias;
        }
        set
        {
            _bias = value;
        }
    }

    [Name("Smoothness")]
    [Parameter(0.15f, 0.001f, 1f)]
    public float Smoothness
    {
        get
        {
            return _smoothness;
        }
        set
        {
            _smoothness = value;
        }
    }

    [Name("Steps")]
    [Parameter(8f, 2f, 64f)]
    public int Steps
    {
        get
        {
            return _steps;
        }
        set
        {
            _steps = value;
        }
    }

    [Name("Ring Radius")]
    [Parameter(0.65f, 0f, 1f)]
    public float RingRadius
    {
        get
        {
            return _ringRadius;
        }
        set
        {
            _ringRadius = value;
        }
    }

    [Name("Ring Width")]
    [Parameter(0.2f, 0.001f, 1f)]
    public float RingWidth
    {
        get
        {
            return _ringWidth;
        }
        set
        {
            _ringWidth = value;
        }
    }

    [Name("Crater Depth")]
    [Parameter(0.5f, 0f, 1f)]
    public float CraterDepth
    {
        get
        {
            return _craterDepth;
        }
        set
        {
            _craterDepth = value;
        }
    }

    [Name("Frequency")]
    [Parameter(4f, 0.1f, 32f)]
    public float Frequency
    {
        get
        {
            return _frequency;
        }
        set
        {
            _frequency = value;
        }
    }

    /// <summary>
    /// This is the only parameter whose declared range goes below zero; it spans -10 to 10.
    /// </summary>
    [Name("Twist")]
    [Parameter(1f, -10f, 10f)]
    public float Twist
    {
        get
        {
            return _twist;
        }
        set
        {
            _twist = value;
        }
    }

    [Parameter(false, 0f, 1f)]
    public bool Invert
    {
        get
        {
            return _invert;
        }
        set
        {
            _invert = value;
        }
    }

    [Parameter(true, 0f, 1f)]
    public bool Clamp
    {
        get
        {
            return _clamp;
        }
        set
        {
            _clamp = value;
        }
    }

    /// <summary>
    /// Sets the base Name to the same text as the class's Name attribute.
    /// </summary>
    public Parametric()
    {
        base.Name = "Parametric";
    }

    /// <summary>
    /// Used by the 3D gizmo: X and Height are taken as they are, and Y is mirrored so that
    /// GetGizmoPosition can hand the same point back.
    /// </summary>
    internal override void GizmoHit(Vector3 hit)
    {
        X = hit.X;
        // Example: a hit at Y 0.2 stores 0.8, and GetGizmoPosition then reports 1 - 0.8 = 0.2
        // again.
        Y = 1f - hit.Y;
        Height = hit.Z;
    }

    /// <summary>
    /// The 2D gizmo path writes the position without the Y flip and also takes over the rotation
    /// and scale the user dragged.
    /// </summary>
    internal override void Gizmo2DHit(Vector3 hit, float rotate = 0f, float scale = 1f)
    {
        // Rounding to six decimals keeps tiny float jitter from the pointer out of the stored
        // values.
        X = MathF.Round(hit.X, 6);
        Y = MathF.Round(hit.Y, 6);
        Height = MathF.Round(hit.Z, 6);
        // The clamp mirrors the 0.01 to 4 bounds declared on Scale, because the setter does not
        // enforce them.
        Scale = Math.Clamp(scale, 0.01f, 4f);
        // C# % keeps the sign of the dividend, so 360 is added before a second modulo. Example:
        // -30.4 rounds to -30, -30 % 360 is -30, adding 360 gives 330, and 330 % 360 = 330.
        // Likewise 725 gives 5.
        Rotation = ((int)MathF.Round(rotate) % 360 + 360) % 360;
    }

    /// <summary>
    /// Counterpart of Gizmo2DHit: it returns the unflipped stored values, so a drag that changes
    /// nothing reproduces the same numbers.
    /// </summary>
    internal override Vector3 Gizmo2DPosition()
    {
        return new Vector3(X, Y, Height);
    }

    /// <summary>
    /// Counterpart of GizmoHit: it reapplies the Y flip so the 3D gizmo sees its own convention.
    /// </summary>
    internal override Vector3 GetGizmoPosition()
    {
        return new Vector3(X, 1f - Y, Height);
    }

    /// <summary>
    /// Packs the values into the order Gizmo2DHit receives them: rotation in degrees as a float,
    /// then scale.
    /// </summary>
    internal override Vector2 GizmoRotateScale()
    {
        return new Vector2(Rotation, Scale);
    }

    /// <summary>
    /// The keys in the table spell out the property names as strings, so renaming a property means
    /// renaming its key here too.
    /// </summary>
    internal override void UpdateUI()
    {
        bool isPolygon = Mode == ParametricMode.Polygon;
        // These three modes share the placement controls (centre, scale, aspect ratio, rotation)
        // and the Profile choice.
        bool isShape = Mode == ParametricMode.SdfShape || Mode == ParametricMode.GradientRadial || Mode == ParametricMode.GradientSpiral;
        // This is a superset of isShape that adds Polygon, Ring and CraterRim; all of them expose
        // Height and Falloff.
        bool isProfiled = isPolygon || isShape || Mode == ParametricMode.Ring || Mode == ParametricMode.CraterRim;
        base.VisibilityTable["Mode"] = true;
        base.VisibilityTable["Profile"] = isShape;
        base.VisibilityTable["Shape"] = isPolygon;
        base.VisibilityTable["Sides"] = Shape == ParametricShape.Polygon && isPolygon;
        base.VisibilityTable["Squareness"] = Shape == ParametricShape.SuperEllipse && isPolygon;
        base.VisibilityTable["StarPoints"] = Shape == ParametricShape.StarPolygon && isPolygon;
        base.VisibilityTable["InnerRadius"] = Shape == ParametricShape.StarPolygon && isPolygon;
        base.VisibilityTable["CapsuleLength"] = Shape == ParametricShape.Capsule && isPolygon;
        base.VisibilityTable["X"] = isShape;
        base.VisibilityTable["Y"] = isShape;
        base.VisibilityTable["Scale"] = isShape;
        base.VisibilityTable["AspectRatio"] = isShape;
        base.VisibilityTable["Rotation"] = isShape;
        base.VisibilityTable["Plateau"] = isShape && Profile == ParametricProfile.Custom;
        base.VisibilityTable["Smoothness"] = isShape && Profile == ParametricProfile.Custom;
        // Because && binds tighter than ||, this reads as (isShape and Steps profile) or Terrace
        // mode, so Terrace shows Steps whatever the Profile is.
        base.VisibilityTable["Steps"] = isShape && Profile == ParametricProfile.Steps || Mode == ParametricMode.Terrace;
        base.VisibilityTable["Height"] = isProfiled;
        base.VisibilityTable["Falloff"] = isProfiled;
        base.VisibilityTable["Bias"] = Mode == ParametricMode.GradientLinear;
        base.VisibilityTable["RingRadius"] = Mode == ParametricMode.Ring || Mode == ParametricMode.CraterRim;
        base.VisibilityTable["RingWidth"] = Mode == ParametricMode.Ring || Mode == ParametricMode.CraterRim;
        base.VisibilityTable["CraterDepth"] = Mode == ParametricMode.CraterRim;
        base.VisibilityTable["Frequency"] = Mode == ParametricMode.Stripes;
        base.VisibilityTable["Twist"] = Mode == ParametricMode.GradientSpiral;
        // Invert, Clamp and the gizmo are enabled in every mode.
        base.VisibilityTable["Invert"] = true;
        base.VisibilityTable["Clamp"] = true;
        base.GizmoAllowed = true;
    }

    /// <summary>
    /// Visibility has no effect here: every property is copied whether or not it is shown, so
    /// hidden values still reach the generator.
    /// </summary>
    internal override void Build()
    {
        // Only the X component of the context resolution is read, and it is passed as the single
        // size argument.
        int resolution = base.context.Resolution.X;
        // A new settings object is built on each run, so the generator receives a snapshot of the
        // properties. X and Y are passed as CenterX and CenterY, and the int Rotation widens
        // implicitly to the float field.
        ParametricSettings options = new ParametricSettings
        {
            Mode = Mode,
            Shape = Shape,
            Profile = Profile,
            CenterX = X,
            CenterY = Y,
            Scale = Scale,
            AspectRatio = AspectRatio,
            Rotation = Rotation,
            Height = Height,
            Sides = Sides,
            Squareness = Squareness,
            StarPoints = StarPoints,
            InnerRadius = InnerRadius,
            CapsuleLength = CapsuleLength,
            Plateau = Plateau,
            Falloff = Falloff,
            Bias = Bias,
            Smoothness = Smoothness,
            Steps = Steps,
            RingRadius = RingRadius,
            RingWidth = RingWidth,
            CraterDepth = CraterDepth,
            Frequency = Frequency,
            Twist = Twist,
            Invert = Invert,
            Clamp = Clamp
        };
        Map map = ParametricGenerator.Generate(resolution, options);
        // The input is applied after generation by element-wise multiplication; with nothing
        // connected, the generated map is committed unchanged.
        if (base.In.IsConnected)
        {
            map *= base.In;
        }
        Commit(map);
    }
}
/// <summary>
/// A plain data carrier with public fields and no behaviour, filled in by Build and read by
/// ParametricGenerator.Generate.
/// </summary>
internal sealed class ParametricSettings
{
    public ParametricMode Mode;
    public ParametricShape Shape;
    public ParametricProfile Profile;
    public float CenterX;
    public float CenterY;
    public float Scale;
    public float AspectRatio;
    /// <summary>
    /// This field is a float, while the node's Rotation is an int.
    /// </summary>
    public float Rotation;
    public float Height;
    public int Sides;
    public int StarPoints;
    public int Steps;
    public float Squareness;
    public float InnerRadius;
    public float CapsuleLength;
    public float Plateau;
    public float Falloff;
    public float Bias;
    public float Smoothness;
    public float RingRadius;
    public float RingWidth;
    public float CraterDepth;
    public float Frequency;
    public float Twist;
    public bool Invert;
    public bool Clamp;

    /// <summary>
    /// Mode, Shape, Profile, Plateau and Invert are not assigned, so they keep their type defaults;
    /// every other field gets the same starting value the node's backing fields have.
    /// </summary>
    public ParametricSettings()
    {
        CenterX = 0.5f;
        CenterY = 0.5f;
        Scale = 1f;
        AspectRatio = 1f;
        Height = 1f;
        Sides = 4;
        StarPoints = 5;
        Steps = 8;
        Squareness = 4f;
        InnerRadius = 0.5f;
        CapsuleLength = 0.5f;
        Falloff = 3f;
        Bias = 0.5f;
        Smoothness = 0.15f;
        RingRadius = 0.65f;
        RingWidth = 0.2f;
        CraterDepth = 0.5f;
        Frequency = 4f;
        Twist = 1f;
        Clamp = true;
    }
}
