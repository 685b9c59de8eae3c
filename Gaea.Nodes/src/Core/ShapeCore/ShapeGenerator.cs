/*
 * Renders a square height map from either a parametric shape or a spline. Each pixel gets a signed
 * distance to the shape, negative inside, in a space where the image spans two units. The profile
 * offset is subtracted, the mode turns the distance into a 0..1 value, and filled-mode interior
 * shaping, inner bevel and rim are layered on before the value is clamped and scaled by the
 * profile height. Parametric shapes are evaluated per pixel, on Vector<float> lanes when the
 * hardware and shape type allow it, with a scalar loop for leftover columns. Splines are flattened
 * to a polyline with coordinates where 0..1 spans the image, turned into exact distances by a
 * separable row-then-column transform, and signed by a scanline mask when closed.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Processing;

namespace DalsaTec.Gaea.Nodes.Core.ShapeCore;

public static class ShapeGenerator
{
	/// <summary>
	/// Broadcast copies of scalar constants, shared by the Vector&lt;float&gt; helpers so each call
	/// does not rebuild them.
	/// </summary>
	static readonly Vector<float> ZeroVector = Vector<float>.Zero;
	static readonly Vector<float> OneVector = Vector<float>.One;
	static readonly Vector<float> HalfVector = new Vector<float>(0.5f);
	static readonly Vector<float> TwoVector = new Vector<float>(2.0f);
	static readonly Vector<float> ThreeVector = new Vector<float>(3.0f);
	/// <summary>
	/// Matches the factor 4 in the scalar ApplyInnerBevel exponent, so both paths produce the same
	/// bevel curve.
	/// </summary>
	static readonly Vector<float> BevelFalloffVector = new Vector<float>(4.0f);
	static readonly Vector<float> EpsilonVector = new Vector<float>(Epsilon);
	static readonly Vector<float> TinyVector = new Vector<float>(TinyDenominator);
	static readonly Vector<float> HalfPiVector = new Vector<float>(MathF.PI * 0.5f);

	/// <summary>
	/// Lower bound for scales, powers and radii, so later divisions and powers never see zero.
	/// </summary>
	const float Epsilon = 1.0e-4f;
	/// <summary>
	/// Floor for denominators that could reach zero, such as degenerate segment lengths or zero
	/// softness.
	/// </summary>
	const float TinyDenominator = 1.0e-6f;
	/// <summary>
	/// Starting value for minimum searches; any real distance in this space is far smaller and
	/// replaces it.
	/// </summary>
	const float NoDistance = 1.0e20f;

	/// <summary>
	/// Scalar path for parametric shapes. It resolves the inputs, hands off to the vectorized path
	/// when possible, and otherwise computes each pixel with the same sequence of distance, offset,
	/// alpha, interior, bevel and rim steps.
	/// </summary>
	public static Map Generate(int resolution, ShapeGeometry geometry, ShapeProfile profile)
	{
		// A zero or negative resolution becomes a 1x1 map rather than failing.
		resolution = Math.Max(resolution, 1);
		ResolvedShapeGeometry resolvedGeometry = ResolveGeometry(geometry);
		ResolvedShapeProfile resolvedProfile = ResolveProfile(profile);

		// The vector path needs more than one lane and a shape that ProceduralDistance handles. A
		// blob with jittered radii fails CanUseVectorPath and stays on the scalar loop.
		if (Vector.IsHardwareAccelerated
			&& Vector<float>.Count > 1
			&& CanUseVectorPath(resolvedGeometry))
		{
			return GenerateVectorized(resolution, resolvedGeometry, resolvedProfile);
		}

		Map image = new Map(resolution, 1);
		image.Clear();

		// Dividing by half the resolution maps pixels to a space two units wide. With resolution
		// 512 and CenterX 0.5, pixel 256 gives (256.5 - 256) / 256 ≈ 0.002.
		float halfRes = resolution * 0.5f;
		float centerPx = resolvedGeometry.CenterX * resolution;
		float centerPy = resolvedGeometry.CenterY * resolution;

		// One pixel expressed in distance units, since the image spans two units. Softness and
		// outline thickness are floored to it so no edge is narrower than a pixel.
		float aa = 2.0f / resolution;
		float softness = MathF.Max(resolvedProfile.Softness, aa);
		float outlineThickness = MathF.Max(resolvedProfile.OutlineThickness, aa);
		// Rotation is in degrees and negated because the sample point is rotated rather than the
		// shape. A 90 degree rotation gives angle -π/2.
		float angle = -resolvedGeometry.Rotation * MathF.Tau / 360.0f;
		float sin = MathF.Sin(angle);
		float cos = MathF.Cos(angle);

		// Rows run in parallel. Each iteration writes only its own row, and the sine and cosine
		// are computed once outside the loop.
		Parallel.For(0, resolution, y =>
		{
			float py = ((y + 0.5f) - centerPy) / halfRes;

			for (int x = 0; x < resolution; x++)
			{
				float px = ((x + 0.5f) - centerPx) / halfRes;
				Vector2 point = RotatePoint(new Vector2(px, py), sin, cos);
				float d = EvaluateProcedural(point, resolvedGeometry);

				// A positive offset lowers every distance, which grows the shape. ResolveProfile
				// has already clamped it to -1..1.
				if (resolvedProfile.Offset != 0.0f)
				{
					d -= resolvedProfile.Offset;
				}

				float alpha = EvaluateShapeAlpha(d,
					resolvedGeometry,
					resolvedProfile,
					outlineThickness,
					softness,
					aa);

				// Interior profiles only apply when filled; ResolveProfile has already reset the
				// profile to Flat in every other mode.
				if (resolvedProfile.Mode == ShapeMode.Filled)
				{
					alpha = ApplyInteriorProfile(alpha,
						d,
						resolvedGeometry,
						resolvedProfile);
				}

				// ResolveProfile leaves UseBevel on only for Filled, ContourSubtract and
				// InvertedGradient. The latter two apply their bevel inside their alpha functions,
				// so only Filled reaches ApplyInnerBevel here.
				if (resolvedProfile.UseBevel && resolvedProfile.Mode == ShapeMode.Filled)
				{
					alpha = ApplyInnerBevel(alpha, d, resolvedProfile, aa);
				}

				if (resolvedProfile.UseRim)
				{
					alpha = ApplyRim(alpha, d, resolvedProfile, softness, aa);
				}

				// Rim and SmoothMax can push alpha above 1, so it is clamped to 0..1 before
				// scaling by height.
				image[x, y] = Saturate(alpha) * resolvedProfile.Height;
			}
		});

		return image;
	}

	/// <summary>
	/// Renders a spline through a precomputed distance field. Closed splines get a signed field.
	/// Open splines get distance to the polyline minus half the outline thickness, so the stroke's
	/// surface sits at zero and the same alpha code applies.
	/// </summary>
	public static Map Generate(int resolution, Spline2D spline, ShapeProfile profile)
	{
		ArgumentNullException.ThrowIfNull(spline, nameof(spline));
		resolution = Math.Max(resolution, 1);

		Vector2[] points = FlattenPaperSpec(resolution, spline);
		Map image = new Map(resolution, 1);
		image.Clear();

		// An open polyline needs at least one segment and a closed one needs at least a triangle.
		// Anything smaller returns the cleared map.
		if (points.Length < 2
			|| (spline.Closed && points.Length < 3))
		{
			return image;
		}

		ResolvedShapeProfile resolvedProfile = ResolveProfile(profile);
		float aa = 2.0f / resolution;
		float softness = MathF.Max(resolvedProfile.Softness, aa);
		float outlineThickness = MathF.Max(resolvedProfile.OutlineThickness, aa);
		// A closed outline uses the shorter side of its flattened points' bounding box as the
		// depth scale for gradients and interior profiles. An open stroke has no interior, so
		// twice the outline thickness, at least one pixel, is used instead.
		float referenceRadius = spline.Closed
			? CalculateEquivalentRadius(points)
			: MathF.Max(outlineThickness * 2.0f, aa);
		float[] distanceField = CalculateDistanceField(resolution,
			points,
			spline.Closed,
			outlineThickness);

		// Spline shading has no shape restriction, so only hardware support decides the path.
		if (Vector.IsHardwareAccelerated
			&& Vector<float>.Count > 1)
		{
			return GenerateSplineVectorized(resolution,
				distanceField,
				resolvedProfile,
				referenceRadius,
				outlineThickness,
				softness,
				aa);
		}

		Parallel.For(0, resolution, y =>
		{
			// The distance field is row-major, so pixel (x, y) sits at y * resolution + x.
			int row = y * resolution;
			for (int x = 0; x < resolution; x++)
			{
				float d = distanceField[row + x];

				if (resolvedProfile.Offset != 0.0f)
				{
					d -= resolvedProfile.Offset;
				}

				float alpha = EvaluateShapeAlpha(d,
					referenceRadius,
					resolvedProfile,
					outlineThickness,
					softness,
					aa);

				if (resolvedProfile.Mode == ShapeMode.Filled)
				{
					alpha = ApplySplineInteriorProfile(alpha,
						d,
						referenceRadius,
						resolvedProfile,
						softness);
				}

				if (resolvedProfile.UseBevel && resolvedProfile.Mode == ShapeMode.Filled)
				{
					alpha = ApplyInnerBevel(alpha, d, resolvedProfile, aa);
				}

				if (resolvedProfile.UseRim)
				{
					alpha = ApplyRim(alpha, d, resolvedProfile, softness, aa);
				}

				image[x, y] = Saturate(alpha) * resolvedProfile.Height;
			}
		});

		return image;
	}

	/// <summary>
	/// Same as the spline overload of Generate, but it refuses closed splines with an
	/// ArgumentException instead of filling them.
	/// </summary>
	public static Map GenerateOpenSpline(int resolution, Spline2D spline, ShapeProfile profile)
	{
		ArgumentNullException.ThrowIfNull(spline, nameof(spline));

		if (spline.Closed)
		{
			throw new ArgumentException("Open spline input requires an unclosed spline.", nameof(spline));
		}

		return Generate(resolution, spline, profile);
	}

	/// <summary>
	/// Clamps every geometry parameter to the range the distance functions rely on. For example,
	/// Sides is kept within 3..64, so the polygon and star angle steps stay finite. It also
	/// precomputes the random vertex or radius tables the chosen shape needs.
	/// </summary>
	static ResolvedShapeGeometry ResolveGeometry(ShapeGeometry geometry)
	{
		geometry.ScaleX = MathF.Max(geometry.ScaleX, Epsilon);
		geometry.ScaleY = MathF.Max(geometry.ScaleY, Epsilon);
		geometry.InnerRadius = Clamp(geometry.InnerRadius, 0.01f, 0.99f);
		geometry.Roundness = Clamp(geometry.Roundness, 0.0f, 1.0f);
		geometry.CrossThickness = MathF.Max(geometry.CrossThickness, 0.0f);
		geometry.Irregularity = Clamp(geometry.Irregularity, 0.0f, 1.0f);
		geometry.Sides = Math.Clamp(geometry.Sides, 3, 64);
		geometry.ArcSweep = Clamp(geometry.ArcSweep, 1.0f, 360.0f);

		// Irregular vertices are built only for an irregular polygon. EvaluateProcedural uses the
		// regular formula whenever irregularity is zero, so the null array is never read.
		Vector2[] polygonVertices = null;
		if (geometry.Type == Shapes.Polygon
			&& geometry.Irregularity > 0.0f)
		{
			polygonVertices = CreateIrregularPolygon(geometry.ScaleX,
				geometry.Sides,
				geometry.Seed,
				geometry.Irregularity);
		}

		// An empty radius table makes a blob evaluate as a plain circle. It also lets
		// CanUseVectorPath accept it.
		float[] blobRadii = geometry.Type == Shapes.Blob
			&& geometry.Irregularity > 0.0f
			? CreateBlobRadii(geometry.Sides,
				geometry.Seed,
				geometry.Irregularity)
			: Array.Empty<float>();

		return new ResolvedShapeGeometry(geometry, polygonVertices, blobRadii);
	}

	/// <summary>
	/// Clamps every profile parameter and then switches off options the chosen mode does not
	/// support. Later code can then test UseBevel or InteriorProfile without checking the mode
	/// again.
	/// </summary>
	static ResolvedShapeProfile ResolveProfile(ShapeProfile profile)
	{
		profile.OutlineThickness = MathF.Max(profile.OutlineThickness, 0.0f);
		profile.ShellInnerRadius = Clamp(profile.ShellInnerRadius, 0.01f, 0.99f);
		profile.Softness = MathF.Max(profile.Softness, 0.0f);
		profile.EdgePower = MathF.Max(profile.EdgePower, Epsilon);
		profile.ProfilePower = MathF.Max(profile.ProfilePower, Epsilon);
		profile.InteriorProfilePower = MathF.Max(profile.InteriorProfilePower, Epsilon);
		profile.Offset = Clamp(profile.Offset, -1.0f, 1.0f);
		profile.Bevel = MathF.Max(profile.Bevel, 0.0f);
		profile.RimHeight = MathF.Max(profile.RimHeight, 0.0f);
		profile.RimWidth = MathF.Max(profile.RimWidth, 0.0f);
		profile.ContourSpacing = MathF.Max(profile.ContourSpacing, Epsilon);
		profile.ContourThickness = MathF.Max(profile.ContourThickness, 0.0f);

		// Only these four modes take the soft edge path in EvaluateEdgeAlpha. The others are
		// forced to a hard edge with zero softness, although callers still raise softness to at
		// least one pixel.
		bool keepsEdge = profile.Mode is ShapeMode.Filled
			or ShapeMode.Outline
			or ShapeMode.Shell
			or ShapeMode.Negative;

		if (!keepsEdge)
		{
			profile.Edge = ShapeEdge.Hard;
			profile.Softness = 0.0f;
		}

		if (profile.Mode != ShapeMode.Filled)
		{
			profile.InteriorProfile = ShapeInteriorProfile.Flat;
		}

		// Bevel is meaningful only where a depth ramp exists. Filled applies it after the alpha
		// step, while ContourSubtract and InvertedGradient read it inside their own alpha
		// functions.
		if (profile.Mode is not ShapeMode.Filled
			and not ShapeMode.ContourSubtract
			and not ShapeMode.InvertedGradient)
		{
			profile.UseBevel = false;
		}

		return new ResolvedShapeProfile(profile);
	}

	/// <summary>
	/// Signed distance to the selected shape, negative inside and zero on the boundary. Unknown
	/// types fall back to the ellipse.
	/// </summary>
	static float EvaluateProcedural(Vector2 point, ResolvedShapeGeometry geometry)
	{
		switch (geometry.Type)
		{
			case Shapes.Circle:
				return CircleDistance(point,
					geometry.ScaleX,
					geometry.ScaleY);

			case Shapes.Rectangle:
				return RectangleDistance(point,
					new Vector2(geometry.ScaleX, geometry.ScaleY),
					geometry.Roundness);

			case Shapes.Polygon:
				return geometry.Irregularity <= 0.0f
					? RegularPolygonDistance(point,
						geometry.ScaleX,
						geometry.Sides)
					: IrregularPolygonDistance(point,
						geometry.IrregularPolygonVertices);

			case Shapes.Star:
				return StarDistance(point,
					geometry.ScaleX,
					geometry.InnerRadius,
					geometry.Sides);

			case Shapes.Capsule:
				return CapsuleDistance(point,
					geometry.ScaleX,
					geometry.ScaleY,
					geometry.Roundness);

			case Shapes.Cross:
				return CrossDistance(point,
					geometry.ScaleX,
					geometry.ScaleY,
					geometry.CrossThickness);

			case Shapes.Clover:
				return CloverDistance(point,
					geometry.ScaleX,
					geometry.Sides);

			case Shapes.Arc:
				return ArcDistance(point,
					geometry.ScaleX,
					geometry.InnerRadius,
					geometry.ArcStart,
					geometry.ArcSweep);

			case Shapes.Blob:
				return geometry.BlobRadii.Length == 0
					? CircleDistance(point, geometry.ScaleX, geometry.ScaleX)
					: BlobDistance(point,
						geometry.ScaleX,
						geometry.BlobRadii);

			default:
				return CircleDistance(point,
					geometry.ScaleX,
					geometry.ScaleY);
		}
	}

	/// <summary>
	/// Scales the point so the ellipse becomes a unit circle, subtracts 1, and rescales by the
	/// smaller axis. This is exact for circles and approximate for ellipses. With both scales 0.5
	/// and point (1, 0): length 2, then (2 - 1) * 0.5 = 0.5.
	/// </summary>
	static float CircleDistance(Vector2 point, float scaleX, float scaleY)
	{
		Vector2 scaled = new Vector2(point.X / scaleX,
			point.Y / scaleY);
		return (scaled.Length() - 1.0f) * MathF.Min(scaleX, scaleY);
	}

	static float RectangleDistance(Vector2 point, Vector2 halfSize, float roundness)
	{
		if (roundness <= 0.0f)
		{
			return BoxDistance(point, halfSize);
		}

		return RoundedRectangleDistance(point, halfSize, roundness);
	}

	/// <summary>
	/// Exact box distance. Positive components of q give the outside Euclidean part, and the
	/// largest negative component gives the inside depth. For halfSize (0.5, 0.5) and point (0.2,
	/// 0): q = (-0.3, -0.5), so the outside part is 0 and the inside part is -0.3.
	/// </summary>
	static float BoxDistance(Vector2 point, Vector2 halfSize)
	{
		Vector2 q = AbsVector(point) - halfSize;
		Vector2 outside = MaxVector(q, Vector2.Zero);
		float inside = MathF.Min(MathF.Max(q.X, q.Y), 0.0f);
		return outside.Length() + inside;
	}

	static float RoundedRectangleDistance(Vector2 point,
		Vector2 halfSize,
		float roundness)
	{
		// Corner radius is a fraction of the shorter half-size. The core box shrinks by it and the
		// distance is reduced by it, so the overall extent is unchanged. For halfSize (0.5, 0.3)
		// and roundness 0.5: radius 0.15, core (0.35, 0.15).
		float radius = MathF.Min(halfSize.X, halfSize.Y) * roundness;
		Vector2 coreHalf = new Vector2(MathF.Max(halfSize.X - radius, Epsilon),
			MathF.Max(halfSize.Y - radius, Epsilon));
		return BoxDistance(point, coreHalf) - radius;
	}

	static float CapsuleDistance(Vector2 point, float halfWidth, float halfHeight, float roundness)
	{
		// End-cap radius runs from a quarter of halfHeight at roundness 0 to all of it at 1.
		// Distance is measured to a horizontal segment of half-length bodyHalf. With halfHeight
		// 0.4 and roundness 0, radius is 0.1.
		float radius = MathF.Max(halfHeight * Lerp(0.25f, 1.0f, roundness), Epsilon);
		float bodyHalf = MathF.Max(halfWidth - radius, Epsilon);
		float clamped = Clamp(point.X, -bodyHalf, bodyHalf);
		float dx = point.X - clamped;
		return MathF.Sqrt(dx * dx + point.Y * point.Y) - radius;
	}

	static float CrossDistance(Vector2 point, float width, float height, float thickness)
	{
		// Thickness is the full bar width, so half of it becomes the box half-size. Taking the
		// minimum of the two bars gives their union.
		float t = MathF.Max(thickness * 0.5f, Epsilon);
		float horizontal = BoxDistance(point, new Vector2(width, t));
		float vertical = BoxDistance(point, new Vector2(t, height));
		return MathF.Min(horizontal, vertical);
	}

	/// <summary>
	/// Places vertices at equal angles starting on the +X axis, each at the radius scaled by a hash
	/// factor. The same seed always yields the same outline.
	/// </summary>
	static Vector2[] CreateIrregularPolygon(float radius,
		int sides,
		int seed,
		float irregularity)
	{
		Vector2[] vertices = new Vector2[sides];
		float step = MathF.Tau / sides;

		for (int i = 0; i < sides; i++)
		{
			float angle = i * step;
			float r = radius * HashRange(seed, i, irregularity);
			vertices[i] = new Vector2(MathF.Cos(angle) * r,
				MathF.Sin(angle) * r);
		}

		return vertices;
	}

	/// <summary>
	/// Folds the angle into a wedge centred on the nearest edge normal, with normals at multiples
	/// of 2π/sides. It then subtracts the apothem from the point's projection onto that normal. For
	/// a hexagon with radius 1 and point (0.5, 0): 0.5 - cos(30°) ≈ -0.366.
	/// </summary>
	static float RegularPolygonDistance(Vector2 point,
		float circumRadius,
		int sides)
	{
		float angle = MathF.Atan2(point.Y, point.X);
		float step = MathF.Tau / sides;
		float wedge = WrapUnsigned(angle + step * 0.5f, step) - step * 0.5f;
		return point.Length() * MathF.Cos(wedge)
			- circumRadius * MathF.Cos(MathF.PI / sides);
	}

	/// <summary>
	/// Keeps the minimum squared distance over every edge, including the closing edge from the last
	/// vertex to the first, and takes one square root at the end. The sign comes from the even-odd
	/// rule: count edges crossed by a ray from the point towards +X.
	/// </summary>
	static float IrregularPolygonDistance(Vector2 point, Vector2[] vertices)
	{
		float distance = NoDistance;
		bool inside = false;
		int count = vertices.Length;

		for (int i = 0, previous = count - 1; i < count; previous = i, i++)
		{
			Vector2 a = vertices[previous];
			Vector2 b = vertices[i];
			Vector2 edge = b - a;
			Vector2 fromA = point - a;
			float h = Saturate(Vector2.Dot(fromA, edge)
				/ MathF.Max(Vector2.Dot(edge, edge), TinyDenominator));
			Vector2 offset = fromA - edge * h;
			distance = MathF.Min(distance, Vector2.Dot(offset, offset));

			float deltaY = b.Y - a.Y;
			// Near-horizontal edges are skipped for crossings. This also keeps the intersection
			// division away from a zero deltaY.
			if (MathF.Abs(deltaY) > TinyDenominator
				&& ((a.Y > point.Y) != (b.Y > point.Y)))
			{
				float intersectionX = (b.X - a.X) * (point.Y - a.Y) / deltaY + a.X;
				if (point.X < intersectionX)
				{
					inside = !inside;
				}
			}
		}

		float result = MathF.Sqrt(distance);
		return inside ? -result : result;
	}

	/// <summary>
	/// Distance to a ring sector. Start and sweep are in degrees, and the inner radius is a
	/// fraction of the outer one, capped at 0.99 so the ring keeps some width.
	/// </summary>
	static float ArcDistance(Vector2 point,
		float radius,
		float innerRadiusFraction,
		float start,
		float sweep)
	{
		radius = MathF.Max(radius, Epsilon);
		float inner = radius * Clamp(innerRadiusFraction, 0.0f, 0.99f);
		float startAngle = start * MathF.PI / 180.0f;
		float sweepAngle = Clamp(sweep, 1.0f, 360.0f) * MathF.PI / 180.0f;
		// A sweep within 0.001 radians of a full turn becomes a plain annulus: the larger of the
		// distance beyond the outer radius and the distance inside the inner radius.
		if (sweepAngle >= MathF.Tau - 0.001f)
		{
			float length = point.Length();
			float outer = length - radius;
			float ring = inner - length;
			return MathF.Max(outer, ring);
		}

		float centerAngle = startAngle + sweepAngle * 0.5f;
		float halfSweep = sweepAngle * 0.5f;
		// Rotating by the centre angle puts the sector symmetric about +X, so the angular test
		// reduces to |atan2| <= halfSweep. For start 0 and sweep 90 the centre angle is 45
		// degrees.
		point = RotatePoint(point, -centerAngle);
		float pointLength = point.Length();

		bool insideAngle = MathF.Abs(MathF.Atan2(point.Y, point.X)) <= halfSweep;
		bool insideRadius = pointLength >= inner && pointLength <= radius;
		bool inside = insideAngle && insideRadius;
		float distance = NoDistance;
		// The distance to the two arcs counts only when the point lies within the angular range.
		// Otherwise the nearest feature is a radial end segment or a corner.
		if (insideAngle)
		{
			distance = MathF.Min(distance, MathF.Abs(pointLength - radius));
			distance = MathF.Min(distance, MathF.Abs(pointLength - inner));
		}

		// End points of the two radial edges at ±halfSweep, scaled to the inner and outer radii.
		Vector2 localA = new Vector2(MathF.Cos(-halfSweep),
			MathF.Sin(-halfSweep));
		Vector2 localB = new Vector2(MathF.Cos(halfSweep),
			MathF.Sin(halfSweep));
		Vector2 innerA = localA * inner;
		Vector2 outerA = localA * radius;
		Vector2 innerB = localB * inner;
		Vector2 outerB = localB * radius;
		distance = MathF.Min(distance, DistanceToSegment(point, innerA, outerA));
		distance = MathF.Min(distance, DistanceToSegment(point, innerB, outerB));
		if (!insideAngle)
		{
			distance = MathF.Min(distance, Vector2.Distance(point, innerA));
			distance = MathF.Min(distance, Vector2.Distance(point, outerA));
			distance = MathF.Min(distance, Vector2.Distance(point, innerB));
			distance = MathF.Min(distance, Vector2.Distance(point, outerB));
		}

		return inside ? -distance : distance;
	}

	/// <summary>
	/// Radial blob: each sector boundary has its own radius, blended across the sector with
	/// SmoothStep, and the result is the radial difference, which approximates true distance. With
	/// 4 radii at angle π/4: step π/2, scaled 0.5, blend 0.5, so radius lies halfway between
	/// radii[0] and radii[1].
	/// </summary>
	static float BlobDistance(Vector2 point, float circumRadius, float[] radii)
	{
		int count = radii.Length;
		if (count == 0)
		{
			return CircleDistance(point, circumRadius, circumRadius);
		}

		// The angle is wrapped to 0..2pi so that first indexes the radii array from 0. At exactly
		// 2pi, first could reach count, so first is also wrapped by modulo when indexing.
		float angle = WrapUnsigned(MathF.Atan2(point.Y, point.X), MathF.Tau);
		float step = MathF.Tau / count;
		float scaled = angle / step;
		int first = (int)MathF.Floor(scaled);
		int second = (first + 1) % count;
		float blend = SmoothStep(scaled - first);
		float radius = circumRadius * Lerp(radii[first % count], radii[second], blend);
		return point.Length() - radius;
	}

	/// <summary>
	/// Builds one radius factor per sector. Sides is clamped tighter, to 3..32. Averaging two
	/// hashes, the second with a shifted seed, pulls values towards the middle of the range 1 ±
	/// 0.32 * irregularity, which at irregularity 1 is 0.68..1.32.
	/// </summary>
	static float[] CreateBlobRadii(int sides, int seed, float irregularity)
	{
		if (irregularity <= 0.0f)
		{
			return Array.Empty<float>();
		}

		sides = Math.Clamp(sides, 3, 32);
		irregularity = Clamp(irregularity, 0.0f, 1.0f);
		float[] values = new float[sides];
		for (int i = 0; i < sides; i++)
		{
			float a = HashUnit(seed, i);
			float b = HashUnit(seed + 7919, i);
			float amount = (a + b) * 0.5f;
			float minimum = 1.0f - irregularity * 0.32f;
			float maximum = 1.0f + irregularity * 0.32f;
			values[i] = Lerp(minimum, maximum, amount);
		}

		return values;
	}

	/// <summary>
	/// Counter-clockwise rotation about the origin. It computes sine and cosine on every call,
	/// unlike the sin/cos overload used per pixel.
	/// </summary>
	static Vector2 RotatePoint(Vector2 point, float angle)
	{
		float sine = MathF.Sin(angle);
		float cosine = MathF.Cos(angle);
		return new Vector2(point.X * cosine - point.Y * sine,
			point.X * sine + point.Y * cosine);
	}

	/// <summary>
	/// Projects onto the segment with the parameter clamped to 0..1. A zero-length segment gives a
	/// zero projection and so returns the distance to a.
	/// </summary>
	static float DistanceToSegment(Vector2 point, Vector2 a, Vector2 b)
	{
		Vector2 fromA = point - a;
		Vector2 edge = b - a;
		float amount = Saturate(Vector2.Dot(fromA, edge)
			/ MathF.Max(Vector2.Dot(edge, edge), TinyDenominator));
		return (fromA - edge * amount).Length();
	}

	/// <summary>
	/// The radius is the outer radius where the angle is a multiple of π/points and the inner
	/// radius halfway between, linear in between, and the result is the radial difference. With
	/// points 5 the step is 36 degrees, so at 18 degrees the triangle wave is 1 and the inner
	/// radius applies.
	/// </summary>
	static float StarDistance(Vector2 point,
		float outerRadius,
		float innerRadiusFraction,
		int points)
	{
		float angle = MathF.Atan2(point.Y, point.X);
		float step = MathF.PI / points;
		float wedge = WrapUnsigned(angle, step) / step;
		float radius = Lerp(outerRadius, outerRadius * innerRadiusFraction, TriangleWave(wedge));
		return point.Length() - radius;
	}

	/// <summary>
	/// Union of circular lobes, each half the radius, with centres on a circle of 0.45 radius. The
	/// first lobe sits at -90 degrees and the rest follow at equal steps. Lobe count is capped at
	/// 16.
	/// </summary>
	static float CloverDistance(Vector2 point, float radius, int lobes)
	{
		lobes = Math.Clamp(lobes, 2, 16);
		float lobeRadius = radius * 0.5f;
		float orbit = radius * 0.45f;
		float distance = NoDistance;

		for (int i = 0; i < lobes; i++)
		{
			float angle = -MathF.PI * 0.5f + i * MathF.Tau / lobes;
			Vector2 center = new Vector2(MathF.Cos(angle) * orbit,
				MathF.Sin(angle) * orbit);
			distance = MathF.Min(distance,
				CircleDistance(point - center,
					lobeRadius,
					lobeRadius));
		}

		return distance;
	}

	/// <summary>
	/// Parametric overload; it uses the smaller scale as the depth reference.
	/// </summary>
	static float EvaluateShapeAlpha(float distance,
		ResolvedShapeGeometry geometry,
		ResolvedShapeProfile profile,
		float outlineThickness,
		float softness,
		float pixelSize)
	{
		return EvaluateShapeAlpha(distance,
			ReferenceRadius(geometry),
			profile,
			outlineThickness,
			softness,
			pixelSize);
	}

	/// <summary>
	/// Chooses how distance becomes alpha. The gradient and contour modes have their own ramps.
	/// Filled, Outline, Shell, Negative and any other mode go through the edge evaluation.
	/// </summary>
	static float EvaluateShapeAlpha(float distance,
		float radius,
		ResolvedShapeProfile profile,
		float outlineThickness,
		float softness,
		float pixelSize)
	{
		return profile.Mode switch
		{
			ShapeMode.Gradient => EvaluateGradientAlpha(distance,
				radius,
				profile.Profile,
				profile.ProfilePower),
			ShapeMode.GradientContour => EvaluateContourAlpha(distance,
				profile,
				pixelSize),
			ShapeMode.ContourSubtract => EvaluateContourSubtractAlpha(distance,
				profile,
				pixelSize),
			ShapeMode.InvertedGradient => EvaluateInvertedGradientAlpha(distance,
				radius,
				profile,
				pixelSize),
			_ => EvaluateEdgeAlpha(distance,
				radius,
				profile,
				outlineThickness,
				softness),
		};
	}

	static float EvaluateEdgeAlpha(float distance,
		ResolvedShapeGeometry geometry,
		ResolvedShapeProfile profile,
		float outlineThickness,
		float softness)
	{
		return EvaluateEdgeAlpha(distance,
			ReferenceRadius(geometry),
			profile,
			outlineThickness,
			softness);
	}

	/// <summary>
	/// A hard edge gives a binary mask per mode. Otherwise an exponential falloff controlled by
	/// softness is shaped by the edge profile curve. Negative inverts the filled result, and
	/// Outline uses a band of the outline thickness centred on the boundary.
	/// </summary>
	static float EvaluateEdgeAlpha(float distance,
		float radius,
		ResolvedShapeProfile profile,
		float outlineThickness,
		float softness)
	{
		if (profile.Edge == ShapeEdge.Hard)
		{
			return profile.Mode switch
			{
				ShapeMode.Filled => distance <= 0.0f
					? 1.0f
					: 0.0f,
				ShapeMode.Outline => MathF.Abs(distance) <= outlineThickness * 0.5f
					? 1.0f
					: 0.0f,
				ShapeMode.Shell => EvaluateHardShellAlpha(distance,
					radius,
					profile),
				ShapeMode.Negative => distance > 0.0f
					? 1.0f
					: 0.0f,
				_ => distance <= 0.0f
					? 1.0f
					: 0.0f,
			};
		}

		return profile.Mode switch
		{
			ShapeMode.Filled => ProfiledEdge(distance,
				softness,
				profile.EdgeProfile,
				profile.EdgePower),
			ShapeMode.Outline => ProfiledStroke(distance,
				outlineThickness,
				softness,
				profile.EdgeProfile,
				profile.EdgePower),
			ShapeMode.Shell => EvaluateShellAlpha(distance,
				radius,
				profile,
				softness,
				profile.EdgeProfile,
				profile.EdgePower),
			ShapeMode.Negative => 1.0f - ProfiledEdge(distance,
				softness,
				profile.EdgeProfile,
				profile.EdgePower),
			_ => ProfiledEdge(distance,
				softness,
				profile.EdgeProfile,
				profile.EdgePower),
		};
	}

	static float ApplyInteriorProfile(float alpha,
		float distance,
		ResolvedShapeGeometry geometry,
		ResolvedShapeProfile profile)
	{
		return ApplyInteriorProfile(alpha,
			distance,
			ReferenceRadius(geometry),
			profile);
	}

	/// <summary>
	/// Multiplies alpha by a curve of normalized depth: 0 at the boundary, 1 at a depth of one
	/// reference radius. With radius 0.5 and distance -0.25 the depth is 0.5, so Linear halves
	/// alpha. Pixels outside the shape or with zero alpha pass through unchanged.
	/// </summary>
	static float ApplyInteriorProfile(float alpha,
		float distance,
		float radius,
		ResolvedShapeProfile profile)
	{
		if (alpha <= 0.0f || distance > 0.0f)
		{
			return alpha;
		}

		if (profile.InteriorProfile == ShapeInteriorProfile.Flat)
		{
			return alpha;
		}

		float normalized = Saturate(-distance / MathF.Max(radius, Epsilon));
		float profiled = InteriorProfileValue(normalized,
			profile.InteriorProfile,
			profile.InteriorProfilePower);
		return alpha * profiled;
	}

	/// <summary>
	/// Unlike the parametric version, the curve is applied at every pixel. Outside pixels saturate
	/// to depth 0, so their factor is the curve's value at 0: 0 for Linear and 1 for Ramped.
	/// </summary>
	static float ApplySplineInteriorProfile(float alpha,
		float distance,
		float radius,
		ResolvedShapeProfile profile,
		float softness)
	{
		if (profile.InteriorProfile == ShapeInteriorProfile.Flat)
		{
			return alpha;
		}

		float normalized = Saturate(-distance / MathF.Max(radius, Epsilon));
		float profiled = InteriorProfileValue(normalized,
			profile.InteriorProfile,
			profile.InteriorProfilePower);
		return alpha * profiled;
	}

	/// <summary>
	/// Maps normalized depth in 0..1 to a multiplier. Stepped treats power as a step count: with
	/// power 4 and depth 0.6 it gives floor(2.4) / 4 = 0.5.
	/// </summary>
	static float InteriorProfileValue(float distance,
		ShapeInteriorProfile profile,
		float power)
	{
		return profile switch
		{
			ShapeInteriorProfile.Linear => distance,
			ShapeInteriorProfile.Sinusoidal => MathF.Sin(distance * MathF.PI * 0.5f),
			ShapeInteriorProfile.Ramped => 1.0f - distance,
			ShapeInteriorProfile.Triangular => 1.0f
				- MathF.Abs(distance * 2.0f - 1.0f),
			ShapeInteriorProfile.Curved => MathF.Pow(distance, power),
			ShapeInteriorProfile.Stepped => SteppedValue(distance, power),
			_ => 1.0f,
		};
	}

	/// <summary>
	/// Caps alpha near the edge with 1 - exp(-4 * depth / bevel), then blends that cap to 1 between
	/// depths of 2 and 4 bevels so the deep interior is untouched. Bevel is at least four pixels.
	/// With bevel 0.1 and depth 0.05 the cap is 1 - e^-2 ≈ 0.865, and the ramp is still 0.
	/// </summary>
	static float ApplyInnerBevel(float alpha,
		float distance,
		ResolvedShapeProfile profile,
		float pixelSize)
	{
		if (profile.Bevel <= 0.0f || alpha <= 0.0f || distance >= 0.0f)
		{
			return alpha;
		}

		float bevel = MathF.Max(profile.Bevel, pixelSize * 4.0f);
		float depth = -distance;
		float normalized = depth / bevel;
		float bevelCurve = 1.0f - MathF.Exp(-normalized * 4.0f);
		float ramp = SmoothStep(Saturate((depth - bevel * 2.0f)
			/ MathF.Max(bevel * 2.0f, TinyDenominator)));
		bevelCurve = Lerp(bevelCurve, 1.0f, ramp);
		return MathF.Min(alpha, bevelCurve);
	}

	/// <summary>
	/// Adds a raised ring centred where distance equals RimOffset, spanning half of RimWidth (at
	/// least four pixels) on each side. It peaks at RimHeight in the middle: at half the span r =
	/// 0.75 and rim = 0.84 * RimHeight. SmoothMax merges it with alpha using at least three pixels
	/// of softness.
	/// </summary>
	static float ApplyRim(float alpha,
		float distance,
		ResolvedShapeProfile profile,
		float softness,
		float pixelSize)
	{
		if (profile.RimHeight <= 0.0f)
		{
			return alpha;
		}

		float minimumWidth = pixelSize * 4.0f;
		float width = MathF.Max(profile.RimWidth, minimumWidth);
		float normalized = MathF.Abs((distance - profile.RimOffset)
			/ MathF.Max(width * 0.5f, TinyDenominator));
		// Outside the rim span the pixel is left untouched.
		if (normalized >= 1.0f)
		{
			return alpha;
		}

		float r = 1.0f - normalized * normalized;
		float rim = r * r * (3.0f - 2.0f * r) * profile.RimHeight;
		float rimSoftness = MathF.Max(softness, pixelSize * 3.0f);
		return SmoothMax(alpha, rim, rimSoftness);
	}

	/// <summary>
	/// Same rotation as the angle overload, with sine and cosine precomputed once per image.
	/// </summary>
	static Vector2 RotatePoint(Vector2 point, float sin, float cos)
	{
		return new Vector2(point.X * cos - point.Y * sin,
			point.X * sin + point.Y * cos);
	}

	/// <summary>
	/// Maps signed distance to a 0..1 value that is exactly 0.5 on the boundary, tends to 1 inside
	/// and to 0 outside with decay length softness. Both halves meet at 0.5. With softness 0.01 and
	/// distance -0.01: 1 - 0.5e^-1 ≈ 0.816.
	/// </summary>
	static float ProfiledEdge(float distance,
		float softness,
		ShapeEdgeProfile edgeProfile,
		float power)
	{
		softness = MathF.Max(softness, TinyDenominator);
		float value;
		if (distance <= 0.0f)
		{
			value = 1.0f - 0.5f * MathF.Exp(distance / softness);
		}
		else
		{
			value = 0.5f * MathF.Exp(-distance / softness);
		}

		return Profile(value, edgeProfile, power);
	}

	static float EvaluateShellAlpha(float distance,
		ResolvedShapeGeometry geometry,
		ResolvedShapeProfile profile,
		float softness,
		ShapeEdgeProfile curve,
		float power)
	{
		return EvaluateShellAlpha(distance,
			ReferenceRadius(geometry),
			profile,
			softness,
			curve,
			power);
	}

	/// <summary>
	/// Shell is a band from the boundary inwards, its width set by radius * (1 - ShellInnerRadius).
	/// With radius 0.5 and ShellInnerRadius 0.6 the band spans distances -0.2..0 and is centred at
	/// -0.1. The value crosses 0.5 at both band edges and fades over softness on each side.
	/// </summary>
	static float EvaluateShellAlpha(float distance,
		float radius,
		ResolvedShapeProfile profile,
		float softness,
		ShapeEdgeProfile curve,
		float power)
	{
		float halfWidth = MathF.Max(radius * (1.0f - profile.ShellInnerRadius),
			Epsilon);
		float centerLine = -halfWidth * 0.5f;
		float offset = MathF.Abs(distance - centerLine)
			- halfWidth * 0.5f;
		return Profile(1.0f - Saturate((offset + softness) / (softness * 2.0f)),
			curve,
			power);
	}

	static float EvaluateHardShellAlpha(float distance,
		ResolvedShapeGeometry geometry,
		ResolvedShapeProfile profile)
	{
		return EvaluateHardShellAlpha(distance,
			ReferenceRadius(geometry),
			profile);
	}

	/// <summary>
	/// Hard version of the shell: 1 for distances from -width to 0, otherwise 0.
	/// </summary>
	static float EvaluateHardShellAlpha(float distance,
		float radius,
		ResolvedShapeProfile profile)
	{
		float width = MathF.Max(radius * (1.0f - profile.ShellInnerRadius),
			Epsilon);
		return distance <= 0.0f && distance >= -width
			? 1.0f
			: 0.0f;
	}

	/// <summary>
	/// Applies the ProfiledEdge curve to |distance| minus half the thickness, which gives a soft
	/// band of the outline thickness centred on the boundary.
	/// </summary>
	static float ProfiledStroke(float distance,
		float outlineThickness,
		float softness,
		ShapeEdgeProfile edgeProfile,
		float power)
	{
		softness = MathF.Max(softness, TinyDenominator);
		float halfWidth = outlineThickness * 0.5f;
		float edge = MathF.Abs(distance) - halfWidth;
		return Profile(edge <= 0.0f
				? 1.0f - 0.5f * MathF.Exp(edge / softness)
				: 0.5f * MathF.Exp(-edge / softness),
			edgeProfile,
			power);
	}

	/// <summary>
	/// Reshapes a 0..1 value after clamping it. Smooth is the cubic smoothstep and Smoother the
	/// quintic one. Power, Exponential and Gaussian use power as their strength.
	/// </summary>
	static float Profile(float value, ShapeEdgeProfile profile, float power)
	{
		value = Saturate(value);
		return profile switch
		{
			ShapeEdgeProfile.Linear => value,
			ShapeEdgeProfile.Smooth => value * value * (3.0f - 2.0f * value),
			ShapeEdgeProfile.Smoother => value * value * value
				* (value * (value * 6.0f - 15.0f) + 10.0f),
			ShapeEdgeProfile.Power => MathF.Pow(value, power),
			ShapeEdgeProfile.Exponential => Exponential(value, power),
			ShapeEdgeProfile.Gaussian => Gaussian(value, power),
			_ => value,
		};
	}

	/// <summary>
	/// Normalized exponential ease that maps 0 to 0 and 1 to 1, rising faster for larger power.
	/// With power 1 and value 0.5: (1 - e^-0.5) / (1 - e^-1) ≈ 0.622.
	/// </summary>
	static float Exponential(float value, float power)
	{
		power = MathF.Max(power, Epsilon);
		float denominator = 1.0f - MathF.Exp(-power);
		return Saturate((1.0f - MathF.Exp(-value * power))
			/ MathF.Max(denominator, TinyDenominator));
	}

	/// <summary>
	/// Bell curve centred at value 1 with deviation 0.32 / power. Subtracting the response at value
	/// 0 and rescaling keeps both ends at exactly 0 and 1.
	/// </summary>
	static float Gaussian(float value, float power)
	{
		value = 1.0f - Saturate(value);
		float deviation = 0.32f / MathF.Max(power, Epsilon);
		float response = MathF.Exp(-(value * value) / (2.0f * deviation * deviation));
		float baseline = MathF.Exp(-1.0f / (2.0f * deviation * deviation));
		return Saturate((response - baseline) / MathF.Max(1.0f - baseline,
			TinyDenominator));
	}

	/// <summary>
	/// Zero outside. Inside it rises from 0 at the edge to 1 at a depth of one radius, then is
	/// shaped by the curve.
	/// </summary>
	static float EvaluateGradientAlpha(float distance,
		float radius,
		ShapeEdgeProfile curve,
		float power)
	{
		if (distance > 0.0f)
		{
			return 0.0f;
		}

		return Profile(Saturate(-distance / MathF.Max(radius, Epsilon)), curve, power);
	}

	/// <summary>
	/// Draws iso-depth lines spaced by spacing, shifted by a phase given as a fraction of spacing.
	/// Offset is the depth's distance to the nearest line. With spacing 0.1, phase 0 and depth 0.23
	/// the offset is 0.03. The band is fully on within thickness / 2 - 2 pixels and fades over four
	/// pixels.
	/// </summary>
	static float EvaluateContourAlpha(float distance,
		ResolvedShapeProfile profile,
		float pixelSize)
	{
		if (distance > 0.0f)
		{
			return 0.0f;
		}

		float spacing = MathF.Max(profile.ContourSpacing, pixelSize * 2.0f);
		float thickness = MathF.Max(profile.ContourThickness, pixelSize);
		float phase = profile.ContourPhase * spacing;
		float offset = MathF.Abs(WrapUnsigned(-distance + phase + spacing * 0.5f,
				spacing)
			- spacing * 0.5f);
		float width = pixelSize * 2.0f;
		return Profile(1.0f - Saturate((offset - (thickness * 0.5f - width)) / (width * 2.0f)),
			profile.Profile,
			profile.ProfilePower);
	}

	/// <summary>
	/// Flat 1 inside when there is no bevel. With a bevel it ramps from 0 at the edge to 1 at the
	/// bevel depth, which is at least four pixels.
	/// </summary>
	static float EvaluateContourSubtractAlpha(float distance,
		ResolvedShapeProfile profile,
		float pixelSize)
	{
		if (distance > 0.0f)
		{
			return 0.0f;
		}

		if (!profile.UseBevel || profile.Bevel <= 0.0f)
		{
			return 1.0f;
		}

		float depth = MathF.Max(profile.Bevel, pixelSize * 4.0f);
		return Profile(Saturate(-distance / depth),
			profile.Profile,
			profile.ProfilePower);
	}

	static float EvaluateInvertedGradientAlpha(float distance,
		ResolvedShapeGeometry geometry,
		ResolvedShapeProfile profile,
		float pixelSize)
	{
		return EvaluateInvertedGradientAlpha(distance,
			ReferenceRadius(geometry),
			profile,
			pixelSize);
	}

	/// <summary>
	/// Inverse of the gradient mode: 1 at the edge, falling to 0 at a depth of one radius. The
	/// optional bevel ramp multiplies it, pulling the edge itself down to 0. With radius 0.5 and
	/// distance -0.1 the value is 0.8 before any bevel.
	/// </summary>
	static float EvaluateInvertedGradientAlpha(float distance,
		float radius,
		ResolvedShapeProfile profile,
		float pixelSize)
	{
		if (distance > 0.0f)
		{
			return 0.0f;
		}

		float normalized = Saturate(-distance / MathF.Max(radius, Epsilon));
		float value = 1.0f - normalized;
		if (profile.UseBevel && profile.Bevel > 0.0f)
		{
			float bevel = EvaluateContourSubtractAlpha(distance, profile, pixelSize);
			value *= bevel;
		}

		return Profile(value, profile.Profile, profile.ProfilePower);
	}

	/// <summary>
	/// The smaller scale, floored at Epsilon, serves as the depth reference for gradients, interior
	/// profiles and shells.
	/// </summary>
	static float ReferenceRadius(ResolvedShapeGeometry geometry)
	{
		return MathF.Max(MathF.Min(geometry.ScaleX,
				geometry.ScaleY),
			Epsilon);
	}

	/// <summary>
	/// Writes the raw signed distance of a closed spline, negative inside, in units where the image
	/// is two wide. An open spline or one flattening to fewer than three points yields the cleared
	/// map.
	/// </summary>
	public static Map GenerateDistanceField(int resolution, Spline2D spline)
	{
		ArgumentNullException.ThrowIfNull(spline, nameof(spline));
		resolution = Math.Max(resolution, 1);

		Vector2[] points = FlattenPaperSpec(resolution, spline);
		Map image = new Map(resolution, 1);
		image.Clear();
		if (!spline.Closed || points.Length < 3)
		{
			return image;
		}

		float[] field = CalculateDistanceField(resolution,
			points,
			true,
			0.0f);
		CopyDistanceField(field, image, resolution);
		return image;
	}

	/// <summary>
	/// Writes the stroke field: distance to the open polyline minus half the width, so values are
	/// negative inside the stroke. A negative width is treated as zero.
	/// </summary>
	public static Map GenerateStrokeDistanceField(int resolution, Spline2D spline, float width)
	{
		ArgumentNullException.ThrowIfNull(spline, nameof(spline));
		resolution = Math.Max(resolution, 1);
		width = MathF.Max(width, 0.0f);

		Vector2[] points = FlattenPaperSpec(resolution, spline);
		Map image = new Map(resolution, 1);
		image.Clear();
		if (points.Length < 2)
		{
			return image;
		}

		float[] field = CalculateDistanceField(resolution,
			points,
			false,
			width * 0.5f);
		CopyDistanceField(field, image, resolution);
		return image;
	}

	/// <summary>
	/// Seeds pixels near each segment with exact squared pixel distances, then spreads them to
	/// every pixel with the separable transform. The result for each pixel is the minimum over
	/// seeds of the squared offset plus the seed value, so sub-pixel accuracy survives. It converts
	/// to distance units at 2 / resolution per pixel, then either signs the value from the interior
	/// mask or subtracts halfWidth.
	/// </summary>
	static float[] CalculateDistanceField(int resolution,
		Vector2[] points,
		bool filled,
		float halfWidth)
	{
		// checked turns a resolution whose square overflows int into an OverflowException instead
		// of a short buffer.
		int count = checked(resolution * resolution);
		float[] seeds = new float[count];
		// 1e30 marks a pixel with no seed; ProcessLine treats anything at or above 1e29 as empty.
		Array.Fill(seeds, 1.0e30f);
		RasterizeExactSegments(points, filled, resolution, seeds);

		float[] distanceSquared = RunExactEuclideanTransform(seeds, resolution);
		byte[] inside = filled ? FillInteriorMask(points, resolution) : null;

		float[] result = new float[count];
		float pixelToProcedural = 2.0f / resolution;
		Parallel.For(0, resolution, y =>
		{
			int row = y * resolution;
			for (int x = 0; x < resolution; x++)
			{
				int index = row + x;
				float distance = MathF.Sqrt(distanceSquared[index]) * pixelToProcedural;
				if (inside != null)
				{
					if (inside[index] != 0)
					{
						distance = -distance;
					}
				}
				else
				{
					distance -= halfWidth;
				}

				result[index] = distance;
			}
		});
		return result;
	}

	/// <summary>
	/// Includes the closing edge from the last point back to the first only for filled outlines.
	/// Segments shorter than 1e-6 in length are skipped.
	/// </summary>
	static void RasterizeExactSegments(Vector2[] points,
		bool includeClosingEdge,
		int resolution,
		float[] distanceSquared)
	{
		int segmentCount = includeClosingEdge
			? points.Length
			: points.Length - 1;

		for (int segment = 0; segment < segmentCount; segment++)
		{
			Vector2 a = points[segment];
			Vector2 b = points[(segment + 1) % points.Length];
			if (Vector2.DistanceSquared(a, b) <= 1.0e-12f)
			{
				continue;
			}

			RasterizeExactSegment(a,
				b,
				resolution,
				distanceSquared);
		}
	}

	/// <summary>
	/// Converts unit coordinates to pixel-centre coordinates, so pixel x has its centre at x. It
	/// samples the segment every half pixel and writes the exact squared distance to the segment
	/// into the 3x3 block around each sample, keeping the smaller value. A segment 10 pixels long
	/// gets 20 steps and 21 samples.
	/// </summary>
	static void RasterizeExactSegment(Vector2 a,
		Vector2 b,
		int resolution,
		float[] distanceSquared)
	{
		float ax = a.X * resolution - 0.5f;
		float ay = a.Y * resolution - 0.5f;
		float bx = b.X * resolution - 0.5f;
		float by = b.Y * resolution - 0.5f;
		float dx = bx - ax;
		float dy = by - ay;
		int steps = Math.Max(1, (int)MathF.Ceiling(MathF.Max(MathF.Abs(dx),
				MathF.Abs(dy))
			* 2.0f));
		for (int step = 0; step <= steps; step++)
		{
			float amount = step / (float)steps;
			float px = ax + dx * amount;
			float py = ay + dy * amount;
			int centerX = (int)MathF.Round(px);
			int centerY = (int)MathF.Round(py);

			for (int yy = centerY - 1; yy <= centerY + 1; yy++)
			{
				// The unsigned cast rejects both negative rows and rows past the edge in one
				// compare.
				if ((uint)yy >= (uint)resolution)
				{
					continue;
				}

				int row = yy * resolution;
				for (int xx = centerX - 1; xx <= centerX + 1; xx++)
				{
					if ((uint)xx >= (uint)resolution)
					{
						continue;
					}

					float squared = PointSegmentDistanceSquared(xx,
						yy,
						ax,
						ay,
						bx,
						by);
					int index = row + xx;
					if (squared < distanceSquared[index])
					{
						distanceSquared[index] = squared;
					}
				}
			}
		}
	}

	/// <summary>
	/// Squared distance from a pixel centre to a segment, with the projection clamped to the
	/// segment. A segment with squared length up to 1e-8 is treated as a point.
	/// </summary>
	static float PointSegmentDistanceSquared(float px,
		float py,
		float ax,
		float ay,
		float bx,
		float by)
	{
		float dx = bx - ax;
		float dy = by - ay;
		float fromX = px - ax;
		float fromY = py - ay;
		float lengthSquared = dx * dx + dy * dy;

		if (lengthSquared <= 1.0e-8f)
		{
			return fromX * fromX + fromY * fromY;
		}

		float t = Math.Clamp((fromX * dx + fromY * dy) / lengthSquared, 0.0f, 1.0f);
		float nearestX = fromX - dx * t;
		float nearestY = fromY - dy * t;
		return nearestX * nearestX + nearestY * nearestY;
	}

	/// <summary>
	/// Runs the one-dimensional transform on every row, transposes, runs it again on what were the
	/// columns, and transposes back. The result holds, for each pixel, the minimum over seeded
	/// pixels of squared Euclidean offset plus seed value. Each thread reuses one Workspace.
	/// </summary>
	static float[] RunExactEuclideanTransform(float[] seeds, int resolution)
	{
		int count = checked(resolution * resolution);
		float[] horizontal = new float[count];
		float[] transposed = new float[count];
		float[] vertical = new float[count];
		float[] result = new float[count];

		ThreadLocal<Workspace> workspaces = new ThreadLocal<Workspace>(() => new Workspace(resolution));
		try
		{
			Parallel.For(0, resolution, y =>
			{
				Workspace workspace = workspaces.Value;
				int offset = y * resolution;
				ProcessLine(seeds.AsSpan(offset, resolution),
					horizontal.AsSpan(offset, resolution),
					workspace.Sites,
					workspace.Breakpoints);
			});

			TransposeSquare(horizontal,
				transposed,
				resolution);

			Parallel.For(0, resolution, y =>
			{
				Workspace workspace = workspaces.Value;
				int offset = y * resolution;
				ProcessLine(transposed.AsSpan(offset, resolution),
					vertical.AsSpan(offset, resolution),
					workspace.Sites,
					workspace.Breakpoints);
			});
			TransposeSquare(vertical,
				result,
				resolution);
		}
		finally
		{
			// Disposing in finally releases the per-thread workspaces even when a row throws.
			workspaces.Dispose();
		}

		return result;
	}

	/// <summary>
	/// Scratch space for one row: Sites holds the indices of the parabolas on the lower envelope,
	/// and Breakpoints holds the boundaries between them, one more than the sites.
	/// </summary>
	sealed class Workspace
	{
		public readonly int[] Sites;
		public readonly float[] Breakpoints;

		public Workspace(int length)
		{
			Sites = new int[length];
			Breakpoints = new float[length + 1];
		}
	}

	/// <summary>
	/// Copies through 16x16 blocks for cache locality. Each parallel block row writes a distinct
	/// set of destination columns, so iterations never share cells. Source and destination must be
	/// different arrays.
	/// </summary>
	static void TransposeSquare(float[] source,
		float[] destination,
		int size)
	{
		const int blockSize = 16;
		Parallel.For(0,
			(size + blockSize - 1) / blockSize,
			blockRow =>
			{
				int blockY = blockRow * blockSize;
				int yEnd = Math.Min(blockY + blockSize, size);
				for (int blockX = 0; blockX < size; blockX += blockSize)
				{
					int xEnd = Math.Min(blockX + blockSize, size);
					for (int y = blockY; y < yEnd; y++)
					{
						int sourceRow = y * size;
						for (int x = blockX; x < xEnd; x++)
						{
							destination[x * size + y] = source[sourceRow + x];
						}
					}
				}
			});
	}

	/// <summary>
	/// One-dimensional squared-distance transform. Each seeded index q contributes the parabola (i
	/// - q)² + seeds[q], and the output keeps the lowest parabola at every index. The first loop
	/// builds the lower envelope left to right and the second reads it back.
	/// </summary>
	static void ProcessLine(ReadOnlySpan<float> seeds,
		Span<float> squared,
		int[] sites,
		float[] breakpoints)
	{
		int size = seeds.Length;
		int first = -1;
		for (int index = 0; index < size; index++)
		{
			if (seeds[index] < 1.0e29f)
			{
				first = index;
				break;
			}
		}

		// A row with no seed stays at the empty marker, so the column pass ignores it.
		if (first < 0)
		{
			squared.Fill(1.0e30f);
			return;
		}

		int last = 0;
		sites[0] = first;
		breakpoints[0] = float.NegativeInfinity;
		breakpoints[1] = float.PositiveInfinity;

		for (int index = first + 1; index < size; index++)
		{
			if (seeds[index] >= 1.0e29f)
			{
				continue;
			}

			float intersection;
			while (true)
			{
				int previous = sites[last];
				// Index where the new parabola meets the current last one: ((f(q) + q²) - (f(p) +
				// p²)) / (2(q - p)). With p = 0, q = 4 and both seeds 0 this gives 2, halfway
				// between.
				intersection = ((seeds[index] + index * (float)index)
					- (seeds[previous] + previous * (float)previous))
					/ (2.0f * (index - previous));
				// While the meeting point lies at or before the last breakpoint, the last parabola
				// is never lowest and is dropped. The first parabola is never popped here.
				if (intersection > breakpoints[last] || last == 0)
				{
					break;
				}

				last--;
			}

			// When only the first parabola remains and the new one already lies below it from
			// negative infinity, it replaces it. Otherwise the new parabola is appended, with the
			// meeting point as its left breakpoint and +infinity closing the envelope.
			if (intersection <= breakpoints[last]
				&& last == 0)
			{
				sites[0] = index;
				breakpoints[0] = float.NegativeInfinity;
				breakpoints[1] = float.PositiveInfinity;
			}
			else
			{
				last++;
				sites[last] = index;
				breakpoints[last] = intersection;
				breakpoints[last + 1] = float.PositiveInfinity;
			}
		}

		last = 0;
		for (int index = 0; index < size; index++)
		{
			// Advances to the parabola whose interval contains index. The breakpoints rise, so one
			// pass suffices. With a single seed of 0.25 at index 3, index 5 gets 4 + 0.25 = 4.25.
			while (breakpoints[last + 1] < index)
			{
				last++;
			}

			float delta = index - sites[last];
			squared[index] = delta * delta + seeds[sites[last]];
		}
	}

	/// <summary>
	/// Even-odd scanline fill at each row's pixel-centre height. It collects the x crossings of
	/// every edge, closing edge included, sorts them, and sets pixels between each pair. A pixel is
	/// set when its centre lies in [left, right). With resolution 10 and left 0.23, ceil(2.3 - 0.5)
	/// = 2, and pixel 2 has its centre at 0.25.
	/// </summary>
	static byte[] FillInteriorMask(Vector2[] points, int resolution)
	{
		byte[] mask = new byte[checked(resolution * resolution)];
		ThreadLocal<float[]> intersections = new ThreadLocal<float[]>(() => new float[Math.Max(points.Length,
			8)]);
		try
		{
			Parallel.For(0, resolution, y =>
			{
				float[] xs = intersections.Value;
				float py = (y + 0.5f) / resolution;
				int count = 0;
				for (int i = 0, previous = points.Length - 1; i < points.Length; previous = i, i++)
				{
					Vector2 a = points[previous];
					Vector2 b = points[i];
					// A crossing needs endpoints on opposite sides of the scanline, so b.Y - a.Y
					// is never zero in the division below.
					if ((a.Y > py) != (b.Y > py))
					{
						float x = a.X + (py - a.Y) * (b.X - a.X) / (b.Y - a.Y);
						if (count == xs.Length)
						{
							Array.Resize(ref xs, xs.Length * 2);
						}

						xs[count++] = x;
					}
				}

				// With fewer than two crossings no span exists, and the row stays outside.
				if (count < 2)
				{
					return;
				}

				Array.Sort(xs, 0, count);
				int offset = y * resolution;
				for (int pair = 0; pair + 1 < count; pair += 2)
				{
					float left = xs[pair];
					float right = xs[pair + 1];
					// Spans entirely left or right of the image are skipped; the others are
					// clamped to the pixel range.
					if (right <= 0.0f || left >= 1.0f)
					{
						continue;
					}

					int startX = Math.Clamp((int)MathF.Ceiling(left * resolution - 0.5f),
						0,
						resolution);
					int endX = Math.Clamp((int)MathF.Ceiling(right * resolution - 0.5f),
						0,
						resolution);
					for (int x = startX; x < endX; x++)
					{
						mask[offset + x] = 1;
					}
				}
			});
			return mask;
		}
		finally
		{
			intersections.Dispose();
		}
	}

	/// <summary>
	/// Copies the row-major float field into the map one row per parallel iteration.
	/// </summary>
	static void CopyDistanceField(float[] source, Map destination, int resolution)
	{
		Parallel.For(0, resolution, y =>
		{
			int offset = y * resolution;
			for (int x = 0; x < resolution; x++)
			{
				destination[x, y] = source[offset + x];
			}
		});
	}

	/// <summary>
	/// Returns no points for splines too short to form a segment or a closed area. Otherwise the
	/// flattening tolerance is a quarter pixel in unit coordinates, about 0.00049 at resolution
	/// 512.
	/// </summary>
	static Vector2[] FlattenPaperSpec(int resolution, Spline2D spline)
	{
		if (spline.Count < 2)
		{
			return Array.Empty<Vector2>();
		}

		if (spline.Closed && spline.Count < 3)
		{
			return Array.Empty<Vector2>();
		}

		float tolerance = 0.25f / resolution;
		return spline.FlattenAdaptive(tolerance,
			16);
	}

	static float SignedDistance(Vector2 point, ReadOnlySpan<Vector2> points)
	{
		float distance = NoDistance;
		bool inside = false;
		for (int i = 0, previous = points.Length - 1; i < points.Length; previous = i, i++)
		{
			Vector2 a = points[previous];
			Vector2 b = points[i];
			Vector2 edge = b - a;
			Vector2 fromA = point - a;
			float lenSq = Vector2.Dot(edge, edge);

			if (lenSq > 1.0e-8f)
			{
				float t = Math.Clamp(Vector2.Dot(fromA, edge) / lenSq, 0.0f, 1.0f);
				Vector2 nearest = fromA - edge * t;
				distance = MathF.Min(distance, Vector2.Dot(nearest, nearest));
			}

			if ((a.Y > point.Y) != (b.Y > point.Y))
			{
				float intersectionX = (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X;
				if (point.X < intersectionX)
				{
					inside = !inside;
				}
			}
		}

		float result = MathF.Sqrt(distance);
		return inside ? -result : result;
	}

	static float UnsignedDistance(Vector2 point, ReadOnlySpan<Vector2> points)
	{
		if (points.Length == 0)
		{
			return NoDistance;
		}

		if (points.Length == 1)
		{
			return Vector2.Distance(point, points[0]);
		}

		float distance = NoDistance;
		for (int i = 0; i < points.Length - 1; i++)
		{
			Vector2 a = points[i];
			Vector2 edge = points[i + 1] - a;
			Vector2 fromA = point - a;
			float lenSq = Vector2.Dot(edge, edge);

			if (lenSq <= 1.0e-8f)
			{
				distance = MathF.Min(distance, Vector2.DistanceSquared(point, a));
				continue;
			}

			float t = Math.Clamp(Vector2.Dot(fromA, edge) / lenSq, 0.0f, 1.0f);
			Vector2 nearest = fromA - edge * t;
			distance = MathF.Min(distance, Vector2.Dot(nearest, nearest));
		}

		return MathF.Sqrt(distance);
	}

	/// <summary>
	/// Shorter side of the points' axis-aligned bounding box, floored at Epsilon. Points spanning x
	/// 0.2..0.8 and y 0.3..0.6 give 0.3.
	/// </summary>
	static float CalculateEquivalentRadius(ReadOnlySpan<Vector2> points)
	{
		if (points.Length == 0)
		{
			return Epsilon;
		}

		float minX = NoDistance;
		float minY = NoDistance;
		float maxX = -NoDistance;
		float maxY = -NoDistance;

		foreach (var point in points)
		{
			minX = MathF.Min(minX, point.X);
			minY = MathF.Min(minY, point.Y);
			maxX = MathF.Max(maxX, point.X);
			maxY = MathF.Max(maxY, point.Y);
		}

		return MathF.Max(MathF.Min(maxX - minX, maxY - minY), Epsilon);
	}

	/// <summary>
	/// Quantizes down to power steps, with at least one step.
	/// </summary>
	static float SteppedValue(float value, float power)
	{
		float divisions = MathF.Max(power, 1.0f);
		return MathF.Floor(value * divisions) / divisions;
	}

	/// <summary>
	/// Polynomial smooth maximum. It equals the plain maximum when a and b differ by at least
	/// smoothing and rises above both when they are close. With a = b = 0.5 and smoothing 0.1: h =
	/// 0.5, result 0.525.
	/// </summary>
	static float SmoothMax(float a, float b, float smoothing)
	{
		if (smoothing <= TinyDenominator)
		{
			return MathF.Max(a, b);
		}

		float h = Saturate(0.5f + 0.5f * (b - a) / smoothing);
		return Lerp(a, b, h) + smoothing * h * (1.0f - h);
	}

	/// <summary>
	/// Quintic smoothstep 6t⁵ - 15t⁴ + 10t³ on the clamped input, flat in slope and curvature at
	/// both ends.
	/// </summary>
	static float SmoothStep(float value)
	{
		value = Saturate(value);
		return value * value * value * (value * (value * 6.0f - 15.0f) + 10.0f);
	}

	static float Saturate(float value)
	{
		return value < 0.0f
			? 0.0f
			: (value > 1.0f
				? 1.0f
				: value);
	}

	static float Clamp(float value, float minimum, float maximum)
	{
		return value < minimum
			? minimum
			: (value > maximum
				? maximum
				: value);
	}

	/// <summary>
	/// Floor-based modulo that stays in [0, period) for negative input too: -0.5 wrapped by 2 gives
	/// 1.5.
	/// </summary>
	static float WrapUnsigned(float value, float period)
	{
		return value - period * MathF.Floor(value / period);
	}

	/// <summary>
	/// 0 at 0 and at 1, peaking at 1 when value is 0.5.
	/// </summary>
	static float TriangleWave(float value)
	{
		return 1.0f - MathF.Abs(value * 2.0f - 1.0f);
	}

	static Vector2 AbsVector(Vector2 value)
	{
		return new Vector2(MathF.Abs(value.X),
			MathF.Abs(value.Y));
	}

	static Vector2 MaxVector(Vector2 a, Vector2 b)
	{
		return new Vector2(MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y));
	}

	/// <summary>
	/// Hash factor spread evenly around 1 by ±amount / 2, floored at 0.28 so a vertex never
	/// collapses towards the centre.
	/// </summary>
	static float HashRange(int seed, int index, float amount)
	{
		float unit = HashUnit(seed, index);
		return MathF.Max(Lerp(1.0f - amount * 0.5f,
				1.0f + amount * 0.5f,
				unit),
			0.28f);
	}

	/// <summary>
	/// Deterministic integer mix of seed and index. The low 16 bits divided by 65535 give a value
	/// from 0 to 1 inclusive, so the same seed always reproduces the same shape.
	/// </summary>
	static float HashUnit(int value, int index)
	{
		int hash = ((668265263 ^ value) * 374761393 ^ index) * 374761393;
		hash = (hash ^ (hash >>> 17)) * 1274126177;
		hash = (hash ^ (hash >>> 14)) * unchecked((int)2246822519u);
		return (uint)((hash ^ (hash >>> 17)) & 65535) / 65535.0f;
	}

	static float Lerp(float a, float b, float t)
	{
		return a + (b - a) * t;
	}

	/// <summary>
	/// Must stay in step with ProceduralDistance, which throws for unlisted types and draws every
	/// blob as a circle. Blobs are therefore accepted only without a radius table.
	/// </summary>
	static bool CanUseVectorPath(ResolvedShapeGeometry geometry)
	{
		return geometry.Type switch
		{
			Shapes.Circle => true,
			Shapes.Rectangle => true,
			Shapes.Polygon => true,
			Shapes.Star => true,
			Shapes.Capsule => true,
			Shapes.Cross => true,
			Shapes.Clover => true,
			Shapes.Arc => true,
			Shapes.Blob => geometry.BlobRadii.Length == 0,
			_ => false,
		};
	}

	/// <summary>
	/// Vector version of the parametric render. Each row is processed in lane-wide chunks up to the
	/// last full multiple of the lane count, then the leftover columns run the scalar functions.
	/// With resolution 100 and 8 lanes, 96 columns are vectorized and 4 are scalar. Mode and option
	/// checks are per image, so every lane takes the same branch.
	/// </summary>
	static Map GenerateVectorized(int resolution,
		ResolvedShapeGeometry geometry,
		ResolvedShapeProfile profile)
	{
		Map image = new Map(resolution, 1);
		image.Clear();

		int lanes = Vector<float>.Count;
		int vectorEnd = resolution - resolution % lanes;
		float halfRes = resolution * 0.5f;
		float centerPx = geometry.CenterX * resolution;
		float centerPy = geometry.CenterY * resolution;
		float aa = 2.0f / resolution;
		float softness = MathF.Max(profile.Softness, aa);
		float outlineThickness = MathF.Max(profile.OutlineThickness, aa);
		float referenceRadius = ReferenceRadius(geometry);
		float angle = -geometry.Rotation * MathF.Tau / 360.0f;
		float sin = MathF.Sin(angle);
		float cos = MathF.Cos(angle);
		Vector<float> vSin = new Vector<float>(sin);
		Vector<float> vCos = new Vector<float>(cos);
		Vector<float> vInvHalfRes = new Vector<float>(1.0f / halfRes);
		Vector<float> vCenterPx = new Vector<float>(centerPx);
		Vector<float> vOffset = new Vector<float>(profile.Offset);
		Vector<float> vHeight = new Vector<float>(profile.Height);
		// Per-lane pixel-centre offsets 0.5, 1.5, 2.5 and so on, added to the chunk's starting
		// column.
		Vector<float> laneOffsets = CreateLaneOffsets(0.5f, 1.0f);

		Parallel.For(0, resolution, y =>
		{
			float py = ((y + 0.5f) - centerPy) / halfRes;
			Vector<float> vy = new Vector<float>(py);
			int x = 0;
			for (; x < vectorEnd; x += lanes)
			{
				// Same mapping as the scalar px, using a multiply by the reciprocal of halfRes in
				// place of a division.
				Vector<float> px = (new Vector<float>((float)x) + laneOffsets - vCenterPx)
					* vInvHalfRes;
				Vector<float> localX = px * vCos - vy * vSin;
				Vector<float> localY = px * vSin + vy * vCos;
				Vector<float> distance = ProceduralDistance(localX, localY, geometry);
				if (profile.Offset != 0.0f)
				{
					distance -= vOffset;
				}

				Vector<float> alpha = EvaluateShapeAlpha(distance,
					referenceRadius,
					profile,
					outlineThickness,
					softness,
					aa);
				if (profile.Mode == ShapeMode.Filled)
				{
					alpha = ApplyInteriorProfile(alpha,
						distance,
						referenceRadius,
						profile);
				}

				if (profile.UseBevel && profile.Mode == ShapeMode.Filled)
				{
					alpha = ApplyInnerBevel(alpha, distance, profile, aa);
				}

				if (profile.UseRim)
				{
					alpha = ApplyRim(alpha, distance, profile, softness, aa);
				}

				alpha = Saturate(alpha) * vHeight;
				// vectorEnd guarantees all lanes of this chunk fall inside the row.
				StoreVector(image, x, y, alpha);
			}

			for (; x < resolution; x++)
			{
				float px = ((x + 0.5f) - centerPx) / halfRes;
				Vector2 point = RotatePoint(new Vector2(px, py), sin, cos);
				float d = EvaluateProcedural(point, geometry);
				if (profile.Offset != 0.0f)
				{
					d -= profile.Offset;
				}

				float alpha = EvaluateShapeAlpha(d,
					referenceRadius,
					profile,
					outlineThickness,
					softness,
					aa);
				if (profile.Mode == ShapeMode.Filled)
				{
					alpha = ApplyInteriorProfile(alpha,
						d,
						referenceRadius,
						profile);
				}

				if (profile.UseBevel && profile.Mode == ShapeMode.Filled)
				{
					alpha = ApplyInnerBevel(alpha, d, profile, aa);
				}

				if (profile.UseRim)
				{
					alpha = ApplyRim(alpha, d, profile, softness, aa);
				}

				image[x, y] = Saturate(alpha) * profile.Height;
			}
		});

		return image;
	}

	/// <summary>
	/// Vector version of spline shading. It loads lane-wide slices straight from the precomputed
	/// field and finishes each row with the scalar functions. No geometry is involved, so every
	/// shading mode is supported.
	/// </summary>
	static Map GenerateSplineVectorized(int resolution,
		float[] distanceField,
		ResolvedShapeProfile profile,
		float referenceRadius,
		float outlineThickness,
		float softness,
		float aa)
	{
		Map image = new Map(resolution, 1);
		image.Clear();

		int lanes = Vector<float>.Count;
		int vectorEnd = resolution - resolution % lanes;
		Vector<float> vOffset = new Vector<float>(profile.Offset);
		Vector<float> vHeight = new Vector<float>(profile.Height);

		Parallel.For(0, resolution, y =>
		{
			int row = y * resolution;
			int x = 0;
			for (; x < vectorEnd; x += lanes)
			{
				// Reads Count consecutive floats starting at row + x. vectorEnd keeps that range
				// within the row.
				Vector<float> d = new Vector<float>(distanceField, row + x);
				if (profile.Offset != 0.0f)
				{
					d -= vOffset;
				}

				Vector<float> alpha = EvaluateShapeAlpha(d,
					referenceRadius,
					profile,
					outlineThickness,
					softness,
					aa);
				if (profile.Mode == ShapeMode.Filled)
				{
					alpha = ApplySplineInteriorProfile(alpha,
						d,
						referenceRadius,
						profile,
						softness);
				}

				if (profile.UseBevel && profile.Mode == ShapeMode.Filled)
				{
					alpha = ApplyInnerBevel(alpha, d, profile, aa);
				}

				if (profile.UseRim)
				{
					alpha = ApplyRim(alpha, d, profile, softness, aa);
				}

				alpha = Saturate(alpha) * vHeight;
				StoreVector(image, x, y, alpha);
			}

			for (; x < resolution; x++)
			{
				float d = distanceField[row + x];
				if (profile.Offset != 0.0f)
				{
					d -= profile.Offset;
				}

				float alpha = EvaluateShapeAlpha(d,
					referenceRadius,
					profile,
					outlineThickness,
					softness,
					aa);
				if (profile.Mode == ShapeMode.Filled)
				{
					alpha = ApplySplineInteriorProfile(alpha,
						d,
						referenceRadius,
						profile,
						softness);
				}

				if (profile.UseBevel && profile.Mode == ShapeMode.Filled)
				{
					alpha = ApplyInnerBevel(alpha, d, profile, aa);
				}

				if (profile.UseRim)
				{
					alpha = ApplyRim(alpha, d, profile, softness, aa);
				}

				image[x, y] = Saturate(alpha) * profile.Height;
			}
		});

		return image;
	}

	/// <summary>
	/// Lane-wise counterpart of EvaluateProcedural. A blob always becomes a circle here, which is
	/// why CanUseVectorPath accepts only blobs without radii. Any other unlisted type throws.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static Vector<float> ProceduralDistance(Vector<float> x,
		Vector<float> y,
		ResolvedShapeGeometry geometry)
	{
		switch (geometry.Type)
		{
			case Shapes.Circle:
				return CircleDistance(x,
					y,
					geometry.ScaleX,
					geometry.ScaleY);
			case Shapes.Rectangle:
				return RectangleDistance(x,
					y,
					geometry.ScaleX,
					geometry.ScaleY,
					geometry.Roundness);
			case Shapes.Polygon:
				return geometry.Irregularity <= 0.0f
					? RegularPolygonDistance(x,
						y,
						geometry.ScaleX,
						geometry.Sides)
					: IrregularPolygonDistance(x,
						y,
						geometry.IrregularPolygonVertices);
			case Shapes.Star:
				return StarDistance(x,
					y,
					geometry.ScaleX,
					geometry.InnerRadius,
					geometry.Sides);
			case Shapes.Capsule:
				return CapsuleDistance(x,
					y,
					geometry.ScaleX,
					geometry.ScaleY,
					geometry.Roundness);
			case Shapes.Cross:
				return CrossDistance(x,
					y,
					geometry.ScaleX,
					geometry.ScaleY,
					geometry.CrossThickness);
			case Shapes.Clover:
				return CloverDistance(x,
					y,
					geometry.ScaleX,
					geometry.Sides);
			case Shapes.Arc:
				return ArcDistance(x,
					y,
					geometry.ScaleX,
					geometry.InnerRadius,
					geometry.ArcStart,
					geometry.ArcSweep);
			case Shapes.Blob:
				return CircleDistance(x,
					y,
					geometry.ScaleX,
					geometry.ScaleX);
			default:
				throw new NotSupportedException($"Shape type {geometry.Type} is not supported.");
		}
	}

	/// <summary>
	/// Same ellipse approximation as the scalar version, applied to all lanes at once.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static Vector<float> CircleDistance(Vector<float> x,
		Vector<float> y,
		float scaleX,
		float scaleY)
	{
		Vector<float> sx = x / new Vector<float>(scaleX);
		Vector<float> sy = y / new Vector<float>(scaleY);
		return (MathV.Sqrt(sx * sx + sy * sy) - OneVector)
			* new Vector<float>(MathF.Min(scaleX, scaleY));
	}

	/// <summary>
	/// Rounded rectangle: shrinks the core box by the corner radius and subtracts the radius,
	/// matching the scalar form.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static Vector<float> RectangleDistance(Vector<float> x,
		Vector<float> y,
		float halfWidth,
		float halfHeight,
		float roundness)
	{
		if (roundness <= 0.0f)
		{
			return BoxDistance(x,
				y,
				halfWidth,
				halfHeight);
		}

		float radius = MathF.Min(halfWidth, halfHeight) * roundness;
		float coreHalfWidth = MathF.Max(halfWidth - radius, Epsilon);
		float coreHalfHeight = MathF.Max(halfHeight - radius, Epsilon);
		return BoxDistance(x,
				y,
				coreHalfWidth,
				coreHalfHeight)
			- new Vector<float>(radius);
	}

	/// <summary>
	/// Exact box distance per lane: the Euclidean length of the positive parts of q plus the
	/// clamped-negative maximum of its components.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static Vector<float> BoxDistance(Vector<float> x,
		Vector<float> y,
		float halfWidth,
		float halfHeight)
	{
		Vector<float> qx = MathV.Abs(x) - new Vector<float>(halfWidth);
		Vector<float> qy = MathV.Abs(y) - new Vector<float>(halfHeight);
		Vector<float> mx = MathV.Max(qx, ZeroVector);
		Vector<float> my = MathV.Max(qy, ZeroVector);
		Vector<float> outside = MathV.Sqrt(mx * mx + my * my);
		Vector<float> inside = MathV.Min(MathV.Max(qx, qy), ZeroVector);
		return outside + inside;
	}

	/// <summary>
	/// Same capsule as the scalar version: x is clamped to the body segment, and the distance is
	/// measured from the nearest body point minus the cap radius.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static Vector<float> CapsuleDistance(Vector<float> x,
		Vector<float> y,
		float halfWidth,
		float halfHeight,
		float roundness)
	{
		float radius = MathF.Max(halfHeight * Lerp(0.25f, 1.0f, roundness), Epsilon);
		float bodyHalf = MathF.Max(halfWidth - radius, Epsilon);
		Vector<float> clamped = MathV.Clamp(x,
			new Vector<float>(-bodyHalf),
			new Vector<float>(bodyHalf));
		Vector<float> dx = x - clamped;
		return MathV.Sqrt(dx * dx + y * y) - new Vector<float>(radius);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static Vector<float> CrossDistance(Vector<float> x,
		Vector<float> y,
		float width,
		float height,
		float thickness)
	{
		float t = MathF.Max(thickness * 0.5f, Epsilon);
		return MathV.Min(BoxDistance(x,
				y,
				width,
				t),
			BoxDistance(x,
				y,
				t,
				height));
	}

	/// <summary>
	/// Same lobe layout as the scalar clover. Lobe centres are scalars broadcast to every lane.
	/// </summary>
	static Vector<float> CloverDistance(Vector<float> x,
		Vector<float> y,
		float radius,
		int lobes)
	{
		lobes = Math.Clamp(lobes, 2, 16);
		float lobeRadius = radius * 0.5f;
		float orbit = radius * 0.45f;
		Vector<float> distance = new Vector<float>(NoDistance);
		for (int i = 0; i < lobes; i++)
		{
			float angle = -MathF.PI * 0.5f + i * MathF.Tau / lobes;
			Vector<float> cx = new Vector<float>(MathF.Cos(angle) * orbit);
			Vector<float> cy = new Vector<float>(MathF.Sin(angle) * orbit);
			distance = MathV.Min(distance,
				CircleDistance(x - cx, y - cy, lobeRadius, lobeRadius));
		}

		return distance;
	}

	/// <summary>
	/// Lane-wise wedge fold: PositiveWrap keeps the angle in [0, step) before recentring, so each
	/// lane projects onto its nearest edge normal.
	/// </summary>
	static Vector<float> RegularPolygonDistance(Vector<float> x,
		Vector<float> y,
		float circumRadius,
		int sides)
	{
		float step = MathF.Tau / sides;
		Vector<float> vStep = new Vector<float>(step);
		Vector<float> wedge = PositiveWrap(MathV.Atan2(y, x) + new Vector<float>(step * 0.5f), vStep)
			- new Vector<float>(step * 0.5f);
		return MathV.Sqrt(x * x + y * y) * Vector.Cos(wedge)
			- new Vector<float>(circumRadius * MathF.Cos(MathF.PI / sides));
	}

	/// <summary>
	/// Same radius rule as the scalar star. mirrored is the triangle wave written inline.
	/// </summary>
	static Vector<float> StarDistance(Vector<float> x,
		Vector<float> y,
		float outerRadius,
		float innerRadiusFraction,
		int points)
	{
		float step = MathF.PI / points;
		Vector<float> vStep = new Vector<float>(step);
		Vector<float> wedge = PositiveWrap(MathV.Atan2(y, x), vStep) / vStep;
		Vector<float> mirrored = OneVector - MathV.Abs(wedge * TwoVector - OneVector);
		Vector<float> radius = new Vector<float>(outerRadius)
			+ (new Vector<float>(outerRadius * innerRadiusFraction)
			- new Vector<float>(outerRadius)) * mirrored;
		return MathV.Sqrt(x * x + y * y) - radius;
	}

	/// <summary>
	/// Lane-wise ring sector. The angular test checks localX &gt;= length * cos(halfSweep) rather
	/// than computing an angle. For a half-sweep up to π this matches |angle| &lt;= halfSweep. With
	/// a 90 degree sweep it accepts points within 45 degrees of the +X axis.
	/// </summary>
	static Vector<float> ArcDistance(Vector<float> x,
		Vector<float> y,
		float radius,
		float innerRadiusFraction,
		float start,
		float sweep)
	{
		radius = MathF.Max(radius, Epsilon);
		float inner = radius * Clamp(innerRadiusFraction, 0.0f, 0.99f);
		float startAngle = start * MathF.PI / 180.0f;
		float sweepAngle = Clamp(sweep, 1.0f, 360.0f) * MathF.PI / 180.0f;
		Vector<float> length = MathV.Sqrt(x * x + y * y);
		if (sweepAngle >= MathF.Tau - 0.001f)
		{
			return MathV.Max(length - new Vector<float>(radius), new Vector<float>(inner) - length);
		}

		float centerAngle = startAngle + sweepAngle * 0.5f;
		float halfSweep = sweepAngle * 0.5f;
		float sine = MathF.Sin(-centerAngle);
		float cosine = MathF.Cos(-centerAngle);
		Vector<float> localX = x * new Vector<float>(cosine) - y * new Vector<float>(sine);
		Vector<float> localY = x * new Vector<float>(sine) + y * new Vector<float>(cosine);
		length = MathV.Sqrt(localX * localX + localY * localY);

		Vector<int> insideAngle = Vector.GreaterThanOrEqual(localX, length * new Vector<float>(MathF.Cos(halfSweep)));
		Vector<int> insideRadius = Vector.BitwiseAnd(Vector.GreaterThanOrEqual(length, new Vector<float>(inner)),
			Vector.LessThanOrEqual(length, new Vector<float>(radius)));
		Vector<int> inside = Vector.BitwiseAnd(insideAngle, insideRadius);
		Vector<float> ring = MathV.Min(MathV.Abs(length - new Vector<float>(radius)),
			MathV.Abs(length - new Vector<float>(inner)));
		// Lanes outside the angular range start from NoDistance, so only end segments and corners
		// can set their distance.
		Vector<float> distance = Vector.ConditionalSelect(insideAngle, ring, new Vector<float>(NoDistance));

		Vector2 localA = new Vector2(MathF.Cos(-halfSweep), MathF.Sin(-halfSweep));
		Vector2 localB = new Vector2(MathF.Cos(halfSweep), MathF.Sin(halfSweep));
		Vector2 innerA = localA * inner;
		Vector2 outerA = localA * radius;
		Vector2 innerB = localB * inner;
		Vector2 outerB = localB * radius;
		distance = MathV.Min(distance, SegmentDistance(localX, localY, innerA, outerA));
		distance = MathV.Min(distance, SegmentDistance(localX, localY, innerB, outerB));
		Vector<float> corners = MathV.Min(MathV.Min(PointDistance(localX, localY, innerA),
				PointDistance(localX, localY, outerA)),
			MathV.Min(PointDistance(localX, localY, innerB),
				PointDistance(localX, localY, outerB)));
		// Corners count only for lanes outside the angle, as in the scalar version. Inside lanes
		// keep the arc and segment minimum.
		distance = Vector.ConditionalSelect(insideAngle, distance, MathV.Min(distance, corners));
		return Vector.ConditionalSelect(inside, -distance, distance);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static Vector<float> PointDistance(Vector<float> x,
		Vector<float> y,
		Vector2 point)
	{
		Vector<float> dx = x - new Vector<float>(point.X);
		Vector<float> dy = y - new Vector<float>(point.Y);
		return MathV.Sqrt(dx * dx + dy * dy);
	}

	/// <summary>
	/// Lane-wise point-to-segment distance. The squared length is floored, so a degenerate segment
	/// measures to a.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static Vector<float> SegmentDistance(Vector<float> x,
		Vector<float> y,
		Vector2 a,
		Vector2 b)
	{
		float edgeX = b.X - a.X;
		float edgeY = b.Y - a.Y;
		float lengthSquared = MathF.Max(edgeX * edgeX + edgeY * edgeY, TinyDenominator);
		Vector<float> fromAx = x - new Vector<float>(a.X);
		Vector<float> fromAy = y - new Vector<float>(a.Y);
		Vector<float> t = Saturate((fromAx * new Vector<float>(edgeX) + fromAy * new Vector<float>(edgeY))
			/ new Vector<float>(lengthSquared));
		Vector<float> offsetX = fromAx - t * new Vector<float>(edgeX);
		Vector<float> offsetY = fromAy - t * new Vector<float>(edgeY);
		return MathV.Sqrt(offsetX * offsetX + offsetY * offsetY);
	}

	/// <summary>
	/// Lane-wise even-odd polygon distance. The XOR of the two comparisons marks lanes whose edge
	/// straddles y, and XOR-ing the crossing mask into inside toggles those lanes. The intersection
	/// is computed for every lane, but only crossing lanes use it.
	/// </summary>
	static Vector<float> IrregularPolygonDistance(Vector<float> x,
		Vector<float> y,
		ReadOnlySpan<Vector2> vertices)
	{
		Vector<float> distance = new Vector<float>(NoDistance);
		Vector<int> inside = Vector<int>.Zero;
		int count = vertices.Length;
		for (int i = 0, previous = count - 1; i < count; previous = i, i++)
		{
			Vector2 pa = vertices[previous];
			Vector2 pb = vertices[i];
			float deltaX = pb.X - pa.X;
			float deltaY = pb.Y - pa.Y;
			float edgeLengthSquared = deltaX * deltaX + deltaY * deltaY;
			Vector<float> fromAx = x - new Vector<float>(pa.X);
			Vector<float> fromAy = y - new Vector<float>(pa.Y);
			if (edgeLengthSquared > 1.0e-8f)
			{
				Vector<float> h = (fromAx * new Vector<float>(deltaX)
					+ fromAy * new Vector<float>(deltaY))
					/ new Vector<float>(edgeLengthSquared);
				h = Saturate(h);
				Vector<float> offsetX = fromAx - h * new Vector<float>(deltaX);
				Vector<float> offsetY = fromAy - h * new Vector<float>(deltaY);
				distance = MathV.Min(distance,
					offsetX * offsetX + offsetY * offsetY);
			}

			if (MathF.Abs(deltaY) > TinyDenominator)
			{
				Vector<int> crossing = Vector.GreaterThan(new Vector<float>(pa.Y), y)
					^ Vector.GreaterThan(new Vector<float>(pb.Y), y);
				Vector<float> intersectionX = new Vector<float>(deltaX)
					* (y - new Vector<float>(pa.Y))
					/ new Vector<float>(deltaY)
					+ new Vector<float>(pa.X);
				Vector<int> lessX = Vector.LessThan(x, intersectionX);
				inside ^= Vector.BitwiseAnd(crossing, lessX);
			}
		}

		Vector<float> result = MathV.Sqrt(distance);
		return Vector.ConditionalSelect(inside, -result, result);
	}

	static Vector<float> SignedDistance(Vector<float> x,
		float y,
		ReadOnlySpan<Vector2> points)
	{
		return IrregularPolygonDistance(x, new Vector<float>(y), points);
	}

	static Vector<float> UnsignedDistance(Vector<float> x,
		float y,
		ReadOnlySpan<Vector2> points)
	{
		if (points.Length == 0)
		{
			return new Vector<float>(NoDistance);
		}

		Vector<float> vy = new Vector<float>(y);
		Vector<float> distance = new Vector<float>(NoDistance);
		if (points.Length == 1)
		{
			Vector<float> dx = x - new Vector<float>(points[0].X);
			Vector<float> dy = vy - new Vector<float>(points[0].Y);
			return MathV.Sqrt(dx * dx + dy * dy);
		}

		for (int i = 0; i < points.Length - 1; i++)
		{
			Vector2 a = points[i];
			Vector2 b = points[i + 1];
			float edgeX = b.X - a.X;
			float edgeY = b.Y - a.Y;
			float lengthSquared = edgeX * edgeX + edgeY * edgeY;
			Vector<float> fromAx = x - new Vector<float>(a.X);
			Vector<float> fromAy = vy - new Vector<float>(a.Y);
			if (lengthSquared <= 1.0e-8f)
			{
				distance = MathV.Min(distance, fromAx * fromAx + fromAy * fromAy);
			}
			else
			{
				Vector<float> t = (fromAx * new Vector<float>(edgeX) + fromAy * new Vector<float>(edgeY))
					/ new Vector<float>(lengthSquared);
				t = Saturate(t);
				Vector<float> offsetX = fromAx - t * new Vector<float>(edgeX);
				Vector<float> offsetY = fromAy - t * new Vector<float>(edgeY);
				distance = MathV.Min(distance, offsetX * offsetX + offsetY * offsetY);
			}
		}

		return MathV.Sqrt(distance);
	}

	/// <summary>
	/// Lane-wise mode dispatch, mirroring the scalar EvaluateShapeAlpha.
	/// </summary>
	static Vector<float> EvaluateShapeAlpha(Vector<float> distance,
		float radius,
		ResolvedShapeProfile profile,
		float outlineThickness,
		float softness,
		float pixelSize)
	{
		return profile.Mode switch
		{
			ShapeMode.Gradient => EvaluateGradientAlpha(distance,
				radius,
				profile.Profile,
				profile.ProfilePower),
			ShapeMode.GradientContour => EvaluateContourAlpha(distance,
				profile,
				pixelSize),
			ShapeMode.ContourSubtract => EvaluateContourSubtractAlpha(distance,
				profile,
				pixelSize),
			ShapeMode.InvertedGradient => EvaluateInvertedGradientAlpha(distance,
				radius,
				profile,
				pixelSize),
			_ => EvaluateEdgeAlpha(distance,
				radius,
				profile,
				outlineThickness,
				softness),
		};
	}

	static Vector<float> EvaluateEdgeAlpha(Vector<float> distance,
		float radius,
		ResolvedShapeProfile profile,
		float outlineThickness,
		float softness)
	{
		// SelectMask turns each comparison mask into 1 or 0 per lane, reproducing the scalar
		// hard-edge tests.
		if (profile.Edge == ShapeEdge.Hard)
		{
			return profile.Mode switch
			{
				ShapeMode.Filled => SelectMask(Vector.LessThanOrEqual(distance, ZeroVector)),
				ShapeMode.Outline => SelectMask(Vector.LessThanOrEqual(MathV.Abs(distance),
					new Vector<float>(outlineThickness * 0.5f))),
				ShapeMode.Shell => EvaluateHardShellAlpha(distance, radius, profile),
				ShapeMode.Negative => SelectMask(Vector.GreaterThan(distance, ZeroVector)),
				_ => SelectMask(Vector.LessThanOrEqual(distance, ZeroVector)),
			};
		}

		return profile.Mode switch
		{
			ShapeMode.Filled => ProfiledEdge(distance,
				softness,
				profile.EdgeProfile,
				profile.EdgePower),
			ShapeMode.Outline => ProfiledStroke(distance,
				outlineThickness,
				softness,
				profile.EdgeProfile,
				profile.EdgePower),
			ShapeMode.Shell => EvaluateShellAlpha(distance,
				radius,
				profile,
				softness,
				profile.EdgeProfile,
				profile.EdgePower),
			ShapeMode.Negative => OneVector - ProfiledEdge(distance,
				softness,
				profile.EdgeProfile,
				profile.EdgePower),
			_ => ProfiledEdge(distance,
				softness,
				profile.EdgeProfile,
				profile.EdgePower),
		};
	}

	/// <summary>
	/// Both exponential branches are evaluated for every lane, and the selection keeps the one that
	/// applies. An overflowing exponent in the unused branch never reaches the result.
	/// </summary>
	static Vector<float> ProfiledEdge(Vector<float> distance,
		float softness,
		ShapeEdgeProfile edgeProfile,
		float power)
	{
		Vector<float> vSoftness = new Vector<float>(MathF.Max(softness, TinyDenominator));
		Vector<float> insideValue = OneVector - HalfVector * Vector.Exp(distance / vSoftness);
		Vector<float> outsideValue = HalfVector * Vector.Exp(-distance / vSoftness);
		return Profile(Vector.ConditionalSelect(Vector.LessThanOrEqual(distance, ZeroVector),
				insideValue,
				outsideValue),
			edgeProfile,
			power);
	}

	static Vector<float> ProfiledStroke(Vector<float> distance,
		float outlineThickness,
		float softness,
		ShapeEdgeProfile edgeProfile,
		float power)
	{
		Vector<float> vSoftness = new Vector<float>(MathF.Max(softness, TinyDenominator));
		Vector<float> edge = MathV.Abs(distance) - new Vector<float>(outlineThickness * 0.5f);
		Vector<float> insideValue = OneVector - HalfVector * Vector.Exp(edge / vSoftness);
		Vector<float> outsideValue = HalfVector * Vector.Exp(-edge / vSoftness);
		return Profile(Vector.ConditionalSelect(Vector.LessThanOrEqual(edge, ZeroVector),
				insideValue,
				outsideValue),
			edgeProfile,
			power);
	}

	/// <summary>
	/// Same band as the scalar shell: its centre sits half the band width inside the boundary, and
	/// it fades over softness at both edges.
	/// </summary>
	static Vector<float> EvaluateShellAlpha(Vector<float> distance,
		float radius,
		ResolvedShapeProfile profile,
		float softness,
		ShapeEdgeProfile curve,
		float power)
	{
		float halfWidth = MathF.Max(radius * (1.0f - profile.ShellInnerRadius),
			Epsilon);
		float centerLine = -halfWidth * 0.5f;
		Vector<float> offset = MathV.Abs(distance - new Vector<float>(centerLine))
			- new Vector<float>(halfWidth * 0.5f);
		return Profile(OneVector - Saturate((offset + new Vector<float>(softness))
				/ new Vector<float>(softness * 2.0f)),
			curve,
			power);
	}

	static Vector<float> EvaluateHardShellAlpha(Vector<float> distance,
		float radius,
		ResolvedShapeProfile profile)
	{
		float width = MathF.Max(radius * (1.0f - profile.ShellInnerRadius),
			Epsilon);
		return SelectMask(Vector.BitwiseAnd(Vector.LessThanOrEqual(distance, ZeroVector),
			Vector.GreaterThanOrEqual(distance, new Vector<float>(-width))));
	}

	/// <summary>
	/// Lane-wise Profile. Power goes through the Power helper, which handles zero explicitly.
	/// </summary>
	static Vector<float> Profile(Vector<float> value, ShapeEdgeProfile profile, float power)
	{
		value = Saturate(value);
		return profile switch
		{
			ShapeEdgeProfile.Linear => value,
			ShapeEdgeProfile.Smooth => value * value * (ThreeVector - TwoVector * value),
			ShapeEdgeProfile.Smoother => value * value * value
				* (value * (value * new Vector<float>(6.0f) - new Vector<float>(15.0f)) + new Vector<float>(10.0f)),
			ShapeEdgeProfile.Power => Power(value, power),
			ShapeEdgeProfile.Exponential => Exponential(value, power),
			ShapeEdgeProfile.Gaussian => Gaussian(value, power),
			_ => value,
		};
	}

	static Vector<float> Exponential(Vector<float> value, float power)
	{
		power = MathF.Max(power, Epsilon);
		float denominator = 1.0f - MathF.Exp(-power);
		return Saturate((OneVector - Vector.Exp(-value * new Vector<float>(power)))
			/ new Vector<float>(MathF.Max(denominator, TinyDenominator)));
	}

	static Vector<float> Gaussian(Vector<float> value, float power)
	{
		Vector<float> inverted = OneVector - Saturate(value);
		float deviation = 0.32f / MathF.Max(power, Epsilon);
		float denominator = 2.0f * deviation * deviation;
		Vector<float> response = Vector.Exp(-(inverted * inverted) / new Vector<float>(denominator));
		float baseline = MathF.Exp(-1.0f / denominator);
		return Saturate((response - new Vector<float>(baseline))
			/ new Vector<float>(MathF.Max(1.0f - baseline, TinyDenominator)));
	}

	/// <summary>
	/// Computes the ramp for all lanes and then zeroes lanes outside the shape, in place of the
	/// scalar early return.
	/// </summary>
	static Vector<float> EvaluateGradientAlpha(Vector<float> distance,
		float radius,
		ShapeEdgeProfile curve,
		float power)
	{
		Vector<float> value = Profile(Saturate(-distance / new Vector<float>(MathF.Max(radius, Epsilon))),
			curve,
			power);
		return Vector.ConditionalSelect(Vector.GreaterThan(distance, ZeroVector), ZeroVector, value);
	}

	/// <summary>
	/// Same contour bands as the scalar version, with outside lanes zeroed afterwards by selection.
	/// </summary>
	static Vector<float> EvaluateContourAlpha(Vector<float> distance,
		ResolvedShapeProfile profile,
		float pixelSize)
	{
		float spacing = MathF.Max(profile.ContourSpacing, pixelSize * 2.0f);
		float thickness = MathF.Max(profile.ContourThickness, pixelSize);
		float phase = profile.ContourPhase * spacing;
		float width = pixelSize * 2.0f;
		Vector<float> vSpacing = new Vector<float>(spacing);
		Vector<float> offset = MathV.Abs(PositiveWrap(-distance
				+ new Vector<float>(phase)
				+ new Vector<float>(spacing * 0.5f),
				vSpacing)
			- new Vector<float>(spacing * 0.5f));
		Vector<float> contour = Profile(OneVector - Saturate((offset - new Vector<float>(thickness * 0.5f - width))
				/ new Vector<float>(width * 2.0f)),
			profile.Profile,
			profile.ProfilePower);
		return Vector.ConditionalSelect(Vector.GreaterThan(distance, ZeroVector), ZeroVector, contour);
	}

	static Vector<float> EvaluateContourSubtractAlpha(Vector<float> distance,
		ResolvedShapeProfile profile,
		float pixelSize)
	{
		Vector<float> result;
		if (!profile.UseBevel || profile.Bevel <= 0.0f)
		{
			result = OneVector;
		}
		else
		{
			float depth = MathF.Max(profile.Bevel, pixelSize * 4.0f);
			result = Profile(Saturate(-distance / new Vector<float>(depth)),
				profile.Profile,
				profile.ProfilePower);
		}

		return Vector.ConditionalSelect(Vector.GreaterThan(distance, ZeroVector), ZeroVector, result);
	}

	static Vector<float> EvaluateInvertedGradientAlpha(Vector<float> distance,
		float radius,
		ResolvedShapeProfile profile,
		float pixelSize)
	{
		Vector<float> normalized = Saturate(-distance / new Vector<float>(MathF.Max(radius, Epsilon)));
		Vector<float> value = OneVector - normalized;
		if (profile.UseBevel && profile.Bevel > 0.0f)
		{
			value *= EvaluateContourSubtractAlpha(distance, profile, pixelSize);
		}

		Vector<float> result = Profile(value, profile.Profile, profile.ProfilePower);
		return Vector.ConditionalSelect(Vector.GreaterThan(distance, ZeroVector), ZeroVector, result);
	}

	/// <summary>
	/// The mask reproduces the scalar early return: only lanes with positive alpha and distance at
	/// or below zero are scaled.
	/// </summary>
	static Vector<float> ApplyInteriorProfile(Vector<float> alpha,
		Vector<float> distance,
		float radius,
		ResolvedShapeProfile profile)
	{
		if (profile.InteriorProfile == ShapeInteriorProfile.Flat)
		{
			return alpha;
		}

		Vector<float> normalized = InteriorProfileValue(Saturate(-distance
			/ new Vector<float>(MathF.Max(radius, Epsilon))),
			profile.InteriorProfile,
			profile.InteriorProfilePower);
		Vector<float> profiled = alpha * normalized;
		Vector<int> interior = Vector.BitwiseAnd(Vector.GreaterThan(alpha, ZeroVector),
			Vector.LessThanOrEqual(distance, ZeroVector));
		return Vector.ConditionalSelect(interior, profiled, alpha);
	}

	/// <summary>
	/// Scales every lane without a mask, matching the scalar spline version.
	/// </summary>
	static Vector<float> ApplySplineInteriorProfile(Vector<float> alpha,
		Vector<float> distance,
		float radius,
		ResolvedShapeProfile profile,
		float softness)
	{
		if (profile.InteriorProfile == ShapeInteriorProfile.Flat)
		{
			return alpha;
		}

		Vector<float> normalized = InteriorProfileValue(Saturate(-distance
			/ new Vector<float>(MathF.Max(radius, Epsilon))),
			profile.InteriorProfile,
			profile.InteriorProfilePower);
		return alpha * normalized;
	}

	static Vector<float> InteriorProfileValue(Vector<float> distance,
		ShapeInteriorProfile profile,
		float power)
	{
		return profile switch
		{
			ShapeInteriorProfile.Linear => distance,
			ShapeInteriorProfile.Sinusoidal => Vector.Sin(distance * HalfPiVector),
			ShapeInteriorProfile.Ramped => OneVector - distance,
			ShapeInteriorProfile.Triangular => OneVector
				- MathV.Abs(distance * TwoVector - OneVector),
			ShapeInteriorProfile.Curved => Power(distance, power),
			ShapeInteriorProfile.Stepped => SteppedValue(distance, power),
			_ => OneVector,
		};
	}

	/// <summary>
	/// The bevel cap is computed for all lanes. The mask limits it to lanes with positive alpha and
	/// strictly negative distance, as the scalar early return does. The blend with the ramp equals
	/// Lerp(bevelCurve, 1, ramp).
	/// </summary>
	static Vector<float> ApplyInnerBevel(Vector<float> alpha,
		Vector<float> distance,
		ResolvedShapeProfile profile,
		float pixelSize)
	{
		if (profile.Bevel <= 0.0f)
		{
			return alpha;
		}

		float bevel = MathF.Max(profile.Bevel, pixelSize * 4.0f);
		Vector<float> depth = -distance;
		Vector<float> normalized = depth / new Vector<float>(bevel);
		Vector<float> bevelCurve = OneVector - Vector.Exp(-normalized * BevelFalloffVector);
		Vector<float> ramp = SmoothStep(Saturate((depth - new Vector<float>(bevel * 2.0f))
			/ new Vector<float>(MathF.Max(bevel * 2.0f, TinyDenominator))));
		bevelCurve = bevelCurve * (OneVector - ramp) + ramp;
		Vector<float> beveled = MathV.Min(alpha, bevelCurve);
		Vector<int> interior = Vector.BitwiseAnd(Vector.GreaterThan(alpha, ZeroVector),
			Vector.LessThan(distance, ZeroVector));
		return Vector.ConditionalSelect(interior, beveled, alpha);
	}

	/// <summary>
	/// Lanes at or beyond the rim span keep their alpha, since r and the rim value are meaningless
	/// there. This matches the scalar early return.
	/// </summary>
	static Vector<float> ApplyRim(Vector<float> alpha,
		Vector<float> distance,
		ResolvedShapeProfile profile,
		float softness,
		float pixelSize)
	{
		if (profile.RimHeight <= 0.0f)
		{
			return alpha;
		}

		float width = MathF.Max(profile.RimWidth, pixelSize * 4.0f);
		Vector<float> normalized = MathV.Abs((distance - new Vector<float>(profile.RimOffset))
			/ new Vector<float>(MathF.Max(width * 0.5f, TinyDenominator)));
		Vector<float> r = OneVector - normalized * normalized;
		Vector<float> rim = r * r * (ThreeVector - TwoVector * r) * new Vector<float>(profile.RimHeight);
		float rimSoftness = MathF.Max(softness, pixelSize * 3.0f);
		Vector<float> added = SmoothMax(alpha, rim, rimSoftness);
		return Vector.ConditionalSelect(Vector.LessThan(normalized, OneVector), added, alpha);
	}

	/// <summary>
	/// Inputs are floored at 1e-6 before the power is taken, and lanes that were exactly zero are
	/// forced back to 0, matching MathF.Pow(0, p) = 0 for positive p.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static Vector<float> Power(Vector<float> value, float power)
	{
		value = Saturate(value);
		Vector<int> zero = Vector.Equals(value, ZeroVector);
		Vector<float> powered = MathV.Pow(MathV.Max(value, TinyVector),
			new Vector<float>(power));
		return Vector.ConditionalSelect(zero, ZeroVector, powered);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static Vector<float> SteppedValue(Vector<float> value, float power)
	{
		float divisions = MathF.Max(power, 1.0f);
		Vector<float> vDivisions = new Vector<float>(divisions);
		return MathV.Floor(value * vDivisions) / vDivisions;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static Vector<float> SmoothMax(Vector<float> a,
		Vector<float> b,
		float smoothing)
	{
		if (smoothing <= TinyDenominator)
		{
			return MathV.Max(a, b);
		}

		Vector<float> h = Saturate(HalfVector + HalfVector * (b - a) / new Vector<float>(smoothing));
		return a * (OneVector - h) + b * h + new Vector<float>(smoothing) * h * (OneVector - h);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static Vector<float> SmoothStep(Vector<float> value)
	{
		value = Saturate(value);
		return value * value * value
			* (value * (value * new Vector<float>(6.0f) - new Vector<float>(15.0f)) + new Vector<float>(10.0f));
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static Vector<float> Saturate(Vector<float> value)
	{
		return MathV.Clamp(value, ZeroVector, OneVector);
	}

	/// <summary>
	/// Lane-wise WrapUnsigned: the result lies in [0, period) for any sign of input.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static Vector<float> PositiveWrap(Vector<float> value, Vector<float> period)
	{
		return value - period * MathV.Floor(value / period);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static Vector<float> SelectMask(Vector<int> condition)
	{
		return Vector.ConditionalSelect(condition, OneVector, ZeroVector);
	}

	/// <summary>
	/// Builds start + i * step for each lane i. With start 0.5 and step 1 this gives the
	/// pixel-centre offsets of one chunk.
	/// </summary>
	static Vector<float> CreateLaneOffsets(float start, float step)
	{
		float[] offsets = new float[Vector<float>.Count];
		for (int i = 0; i < offsets.Length; i++)
		{
			offsets[i] = start + i * step;
		}

		return new Vector<float>(offsets);
	}

	/// <summary>
	/// Writes lanes one at a time through the map indexer. The caller must ensure x + Count does
	/// not exceed the row width.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static void StoreVector(Map image, int x, int y, Vector<float> values)
	{
		for (int lane = 0; lane < Vector<float>.Count; lane++)
		{
			image[x + lane, y] = values[lane];
		}
	}
}
