/*
 * Remaps a height map's values through editable spline curves: one curve for a single-channel map,
 * three per-channel curves for a color map. Build picks the path with IsColor and passes each
 * channel, its curve and Mode to Migrated.CurveProcess before committing. ExecuteFitCurve and
 * CurveProcess instead clear a curve's point list in place and refill it with a straight line
 * fitted to the input's highest value.
 */
#region Using Directives

using System.Collections.Generic;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Processing;

#endregion

namespace DalsaTec.Gaea.Nodes;

[New( NewNodeType.New )]
[Family( "Profile" )]
[Name( "Curve" )]
[ShortCode( "cu" )]
[Toolbox( NodeCategory.Controls )]
[Classification( Classification.Filter )]
public class Curve : Node
{
	/// <summary>
	/// Single-channel curve; fitting refills this same list instance rather than replacing it, so
	/// anything holding the list sees the new points.
	/// </summary>
	private List<Float2> fitCurve;
	/// <summary>
	/// Curves for R, G and B at indexes 0, 1 and 2; Build and ExecuteFitCurve index all three, so
	/// this list needs at least three entries.
	/// </summary>
	private List<List<Float2>> rGBSpline;
	private AbsoluteRelative colorMode;
	private bool fitCurveEnable;
	
	public Curve()
	{
		fitCurve = new List<Float2>
		{
			new ( 0 ),
			new ( 1 )
		};
		rGBSpline = new List<List<Float2>>
		{
			new ()
			{
				new ( 0 ),
				new ( 1 )
			},
			new ()
			{
				new ( 0 ),
				new ( 1 )
			},
			new ()
			{
				new ( 0 ),
				new ( 1 )
			}
		};
		Name = "Curve";
	}
	
	/// <summary>
	/// Gets or sets the mono curve
	/// </summary>
	[Parameter( Parameters.Curve )]
	[CustomEditor( "DalsaTec.Gaea.Controls.CurveEditor" )]
	public List<Float2> CurveSpline
	{
		get => fitCurve;
		set => fitCurve = value;
	}
	
	/// <summary>
	/// Gets or sets the color curve
	/// </summary>
	[Parameter( Parameters.Curve )]
	[CustomEditor( "DalsaTec.Gaea.Controls.CurveEditor" )]
	public List<List<Float2>> RGBSpline
	{
		get => rGBSpline;
		set => rGBSpline = value;
	}
	
	[Parameter( Parameters.Choice, AbsoluteRelative.Absolute )]
	public AbsoluteRelative Mode
	{
		get => colorMode;
		set => colorMode = value;
	}
	
	[Parameter( Parameters.Button )]
	[Name( "Fit Curve" )]
	[JsonIgnore]
	public bool FitCurve
	{
		get => fitCurveEnable;
		set => fitCurveEnable = value;
	}
	
	internal void ExecuteFitCurve()
	{
		// Fits against a copy; with nothing connected it returns quietly, where Build throws
		// instead.
		var input = In.AsHeightMap()?.Copy();
		if ( input == null ) return;
		if ( input.IsColor() )
		{
			var inputArray = new Map[3];
			inputArray[ 0 ] = input.R!.AsHeightMap();
			inputArray[ 1 ] = input.G!.AsHeightMap();
			inputArray[ 2 ] = input.B!.AsHeightMap();

			// Each call overwrites the matching RGBSpline list with a line fitted to that channel.
			CurveProcess( ref inputArray[ 0 ], RGBSpline[ 0 ] );
			CurveProcess( ref inputArray[ 1 ], RGBSpline[ 1 ] );
			CurveProcess( ref inputArray[ 2 ], RGBSpline[ 2 ] );
			_ = inputArray.AsMap();
			return;
		}
		
		Fit(
			input,
			out float h,
			out _
		);
		
		// Rewrites the list in place with 12 points spaced 1/11 apart; with h = 0.8 they run from
		// (0, 0) through (0.4545, 0.3636) to (1, 0.8), a straight line up to the input's highest
		// value.
		CurveSpline.Clear();

		// 0-----h
		// -     -
		// -    _+
		// -  _-  
		// -_-    
		// 0      
		for ( int i = 0; i < 12; i++ )
		{
			CurveSpline.Add(
			new Float2(
					0.0909090909090909f * i,
					0.0909090909090909f * i * h
				)
			);
		}
	}
	
	internal override void Build()
	{
		var input = In.AsHeightMap();
		if ( input == null )
			throw ExHelper.RequiredNotConnected( "In" );
		if ( input.IsColor() )
		{
			RenderAsColor( true );
			var inputArray = new Map[ 3 ];
			inputArray[ 0 ] = input.R!.AsHeightMap();
			inputArray[ 1 ] = input.G!.AsHeightMap();
			inputArray[ 2 ] = input.B!.AsHeightMap();
			var resultArray = new Map[ 3 ];
			resultArray[ 0 ] = Migrated.CurveProcess( inputArray[ 0 ], RGBSpline[ 0 ], Mode );
			resultArray[ 1 ] = Migrated.CurveProcess( inputArray[ 1 ], RGBSpline[ 1 ], Mode );
			resultArray[ 2 ] = Migrated.CurveProcess( inputArray[ 2 ], RGBSpline[ 2 ], Mode );
			// The three remapped channels are rebuilt into one Map and committed as color.
			Commit( new Map( resultArray ), true, true );
			_ = inputArray.AsMap();
			return;
		}
		
		RenderAsHeightfield( true );
		var result = Migrated.CurveProcess( input, CurveSpline, Mode );
		Commit( result );
	}
	
	// The input's extents, highest first: the height the fitted curve rises to, and the floor.
	private static void Fit( Map map, out float height, out float floor ) => MapFlip.GetExtents( map, out height, out floor );

	/// <summary>
	/// Same fit as the mono path in ExecuteFitCurve, but writing into whichever per-channel list
	/// the caller passes.
	/// </summary>
	internal static void CurveProcess( ref Map? m, List<Float2> curve )
	{
		Fit(
			m,
			out float h,
			out _
		);
		
		curve.Clear();

		// 0-----h
		// -     -
		// -    _+
		// -  _-  
		// -_-    
		// 0      
		for ( int i = 0; i < 12; i++ )
		{
			curve.Add(
				new Float2(
					0.0909090909090909f * i,
					0.0909090909090909f * i * h
				)
			);
		}
	}
}
