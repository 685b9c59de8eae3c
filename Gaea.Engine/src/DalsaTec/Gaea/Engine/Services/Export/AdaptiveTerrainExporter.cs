/*
 * Resamples one tile of a height map onto a power-of-two grid of bilinear samples, passes them
 * with a normal callback to Sophia, and turns the result into a triangle mesh placed at the tile's
 * world position. ExportGrid builds tiles row by row and checks each one against its left and
 * previous-row neighbours before writing it. It keeps only those neighbours' edge vertices, not
 * whole meshes.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Linq;

namespace DalsaTec.Gaea.Engine.Services.Export;

public static class AdaptiveTerrainExporter{
 /// <summary>
 /// Writes the tile at once, and the UV origin comes from the caller's options rather than the
 /// per-tile options.
 /// </summary>
 public static void Export(Map source,string filename,TerrainMeshOptions options,int targetVertexCount,int tileX=0,int tileY=0,int tilesPerAxis=1,int maxSamplesPerSide=0){TerrainMeshExporter.ExportMesh(GenerateTile(source,options,targetVertexCount,tileX,tileY,tilesPerAxis,maxSamplesPerSide),filename,source.Resolution,TerrainMeshExporter.GetUVOrigin(options),false);}
 /// <summary>
 /// Forwards every argument to Export unchanged.
 /// </summary>
 public static void ExportObj(Map source,string filename,TerrainMeshOptions options,int targetVertexCount,int tileX=0,int tileY=0,int tilesPerAxis=1,int maxSamplesPerSide=0)=>Export(source,filename,options,targetVertexCount,tileX,tileY,tilesPerAxis,maxSamplesPerSide);
 public static Mesh GenerateTile(Map source,TerrainMeshOptions options,int targetVertexCount,int tileX=0,int tileY=0,int tilesPerAxis=1,int maxSamplesPerSide=0){
  ArgumentNullException.ThrowIfNull(source,nameof(source));ArgumentNullException.ThrowIfNull(options);
  if(source.Width<2||source.Height<2)throw new ArgumentException("The adaptive DTM export requires a map at least 4x4.",nameof(source));
  if(targetVertexCount<3)throw new ArgumentOutOfRangeException(nameof(targetVertexCount));
  // tilesPerAxis may not exceed the smaller cell count, so each tile spans at least one source
  // cell on each axis.
  int tc=Math.Min(source.Width-1,source.Height-1);if(tilesPerAxis<1||tilesPerAxis>tc||tileX<0||tileX>=tilesPerAxis||tileY<0||tileY>=tilesPerAxis)throw new ArgumentOutOfRangeException(nameof(tilesPerAxis));
  // With no limit given, pt becomes the smallest power of two at or above the larger cell count,
  // capped at 128. For a 101x101 map pt reaches 128, giving 129.
  if(maxSamplesPerSide==0){int m=Math.Max(source.Width-1,source.Height-1);int pt=1;while(pt<m&&pt<77)pt*=2;maxSamplesPerSide=pt+1;}
  if(maxSamplesPerSide<3||maxSamplesPerSide>149)throw new ArgumentOutOfRangeException(nameof(maxSamplesPerSide));
  if(!float.IsFinite(options.TerrainSize.X)||!float.IsFinite(options.TerrainSize.Y)||!float.IsFinite(options.TerrainSize.Z)||options.TerrainSize.X<=0||options.TerrainSize.Y<=0||options.TerrainSize.Z<=0)throw new ArgumentException("TerrainSize must contain finite positive values on every axis.",nameof(options));
  if(!float.IsFinite(options.WorldOffset.X)||!float.IsFinite(options.WorldOffset.Y)||!float.IsFinite(options.HeightOffset)||!float.IsFinite(options.BaseHeight)||!float.IsFinite(options.SkirtDepth)||options.SkirtDepth<0||(!options.SolidBase&&options.SkirtDepth>0))throw new ArgumentException("Offsets, heights and skirt depth must be finite, and skirts are only used with a solid base.",nameof(options));
  if(options.Topology!=MeshTopology.Triangles)throw new NotSupportedException("Use the dense grid exporter for quad topology; adaptive simplification operates on coincident triangles.");
  // These are computed in long so the products cannot overflow int. Tile k ends exactly where tile
  // k+1 starts, so neighbours share a boundary column or row. With 101 columns and 3 tiles, tile 1
  // spans 33 to 66.
  int sx=(int)((long)tileX*(source.Width-1)/tilesPerAxis),ex=(int)((long)(tileX+1)*(source.Width-1)/tilesPerAxis),sy=(int)((long)tileY*(source.Height-1)/tilesPerAxis),ey=(int)((long)(tileY+1)*(source.Height-1)/tilesPerAxis);
  // segments doubles until it covers the widest tile span or passes half the sample limit. For
  // tileSpan 5 and a limit of 17 it goes 1, 2, 4, 8, so dim is 9 and there are 81 samples.
  int tileSpan=Math.Max((source.Width-1+tilesPerAxis-1)/tilesPerAxis,(source.Height-1+tilesPerAxis-1)/tilesPerAxis);int segments=1;while(segments<tileSpan&&segments<=(maxSamplesPerSide-1)/2)segments*=2;int dim=segments+1;if((long)dim*dim>150L*150)throw new ArgumentOutOfRangeException(nameof(maxSamplesPerSide),"SamplesPerSide limits exported DTM triangulations to 150x150 vertices per tile.");
  // Without world scale, X and Y span 0..1 and heights scale by Z/X, which keeps the
  // height-to-width ratio of TerrainSize.
  float sourceStepX=options.UseWorldScale?options.TerrainSize.X/(source.Width-1):1f/(source.Width-1),sourceStepY=options.UseWorldScale?options.TerrainSize.Y/(source.Height-1):1f/(source.Height-1),z=options.UseWorldScale?options.TerrainSize.Z:options.TerrainSize.Z/options.TerrainSize.X;
  float[] samples=new float[dim*dim];
  // Positions are evenly spaced and fractional, so narrow tiles are upsampled and wide ones
  // subsampled by bilinear interpolation.
  for(int yi=0;yi<dim;yi++){float y=sy+(float)((double)(ey-sy)*yi/segments);for(int xi=0;xi<dim;xi++){float x=sx+(float)((double)(ex-sx)*xi/segments);samples[yi*dim+xi]=Sample(source,x,y);}}
  // Uses central differences one source cell either side, clamped at the border so the divisor
  // shrinks to a one-sided width. z and the step turn the differences into slopes per horizontal
  // unit.
  Vector3 Normal(int x,int y){float ux=sx+(float)((double)(ex-sx)*x/segments),uy=sy+(float)((double)(ey-sy)*y/segments),left=MathF.Max(0,ux-1),right=MathF.Min(source.Width-1,ux+1),down=MathF.Max(0,uy-1),up=MathF.Min(source.Height-1,uy+1);float nx=(Sample(source,right,uy)-Sample(source,left,uy))*z/((right-left)*sourceStepX),ny=(Sample(source,ux,up)-Sample(source,ux,down))*z/((up-down)*sourceStepY);return Vector3.Normalize(new Vector3(-nx,-ny,1));}
  // The tile becomes its own world-scaled mesh shifted to its origin, less half the full map when
  // centring was asked, so the tiles stay centred together. A caller's external tile map overrides
  // the tile's own grid position.
  var tileOptions=new TerrainMeshOptions{Topology=MeshTopology.Triangles,TerrainSize=new Vector3((ex-sx)*sourceStepX,(ey-sy)*sourceStepY,z),UseWorldScale=true,CenterMesh=false,WorldOffset=options.WorldOffset+new Vector2(sx*sourceStepX-(options.CenterMesh?(source.Width-1)*sourceStepX/2:0),sy*sourceStepY-(options.CenterMesh?(source.Height-1)*sourceStepY/2:0)),ExternalTileMap=options.ExternalTileMap||tilesPerAxis>1,ExternalTileX=options.ExternalTileMap?options.ExternalTileX:tileX,ExternalTileY=options.ExternalTileMap?options.ExternalTileY:tileY,ExternalTilesPerAxis=options.ExternalTileMap?options.ExternalTilesPerAxis:tilesPerAxis,
    UVMode=options.UVMode,VOrigin=options.VOrigin,HeightOffset=options.HeightOffset,GenerateNormals=options.GenerateNormals,SkirtDepth=options.SkirtDepth,SolidBase=options.SolidBase,BaseHeight=options.BaseHeight};
  // The boundary constraint applies only with several tiles, and normals read the source map, not
  // the resampled grid.
  var mesh=new Sophia(ref samples,targetVertexCount){ConstrainBoundary=tilesPerAxis>1,ExternalNormal=Normal};
  // Anything other than whole triangles fails here, before any file is written.
  mesh.CalculateErrors();mesh.ProcessMesh();var result=mesh.CreateTerrainMesh(tileOptions);if(result.Topology!=MeshTopology.Triangles||result.Indices.Length%3!=0)throw new InvalidOperationException("Adaptive DTM export did not produce a valid triangle mesh.");return result;
 }
 public static void ExportGrid(Map source,Func<int,int,string> filename,TerrainMeshOptions options,int targetVertexCount,int tilesPerAxis,int maxSamplesPerSide=0,float seamTolerance=0.0001f){
  ArgumentNullException.ThrowIfNull(filename);ArgumentNullException.ThrowIfNull(options);if(tilesPerAxis<1)throw new ArgumentOutOfRangeException(nameof(tilesPerAxis));
  var columns=new Mesh[tilesPerAxis];
  // previousRow holds the right edge of tile x-1, and columns[x] holds the Y-max edge of this
  // column from the previous row. Tiles already written stay on disk if a later check throws.
  for(int y=0;y<tilesPerAxis;y++){Mesh? previousRow=null;for(int x=0;x<tilesPerAxis;x++){var tile=GenerateTile(source,options,targetVertexCount,x,y,tilesPerAxis,maxSamplesPerSide);if(previousRow!=null)ValidateSharedEdge(previousRow,tile,true,seamTolerance);if(columns[x]!=null)ValidateSharedEdge(columns[x],tile,false,seamTolerance);var path=filename(x,y);TerrainMeshExporter.ExportMesh(tile,path,source.Resolution,TerrainMeshExporter.GetUVOrigin(options),false);previousRow=GetEdge(tile,true,seamTolerance);columns[x]=GetEdge(tile,false,seamTolerance);}}
 }
 /// <summary>
 /// Builds a vertex-only mesh of the sorted, deduplicated vertices on the X-max or Y-max edge. Its
 /// maximum on that axis is the edge itself, so ValidateSharedEdge can use it directly.
 /// </summary>
 static Mesh GetEdge(Mesh source,bool right,float seamTolerance)=>new()
 {
  Vertices=GetEdgeVertices(source,right?0:1,source.Vertices.Max(v=>AxisValue(v,right?0:1)),seamTolerance).ToArray(),
  Indices=Array.Empty<int>(),Normals=Array.Empty<Vector3>(),TextureCoordinates=Array.Empty<Vector2>(),Topology=MeshTopology.Triangles
 };
 public static void ValidateSharedEdge(Mesh a,Mesh b,bool alongX,float tolerance=0.0001f){
  ArgumentNullException.ThrowIfNull(a,nameof(a));ArgumentNullException.ThrowIfNull(b,nameof(b));
  if(tolerance<=0||!float.IsFinite(tolerance))throw new ArgumentOutOfRangeException(nameof(tolerance));
  // a's maximum and b's minimum on the cross axis must meet within tolerance, so a must be the
  // lower tile on that axis.
  int cross=alongX?0:1;float edgeA=a.Vertices.Max(v=>AxisValue(v,cross));float edgeB=b.Vertices.Min(v=>AxisValue(v,cross));if(Math.Abs(edgeA-edgeB)>tolerance)throw new InvalidOperationException("Adjacent terrain tiles are separated by an unexpected gap.");
  // The edges match only if they have equal vertex counts and every sorted pair lies within
  // tolerance in all three coordinates.
  var va=GetEdgeVertices(a,cross,edgeA,tolerance);var vb=GetEdgeVertices(b,cross,edgeB,tolerance);if(va.Count!=vb.Count)throw new InvalidOperationException($"Adjacent terrain tile edges have {va.Count} and {vb.Count} vertices.");for(int i=0;i<va.Count;i++)if(Vector3.Distance(va[i],vb[i])>tolerance)throw new InvalidOperationException($"Adjacent terrain tile edge vertex {i} does not match within tolerance.");
 }
 static List<Vector3> GetEdgeVertices(Mesh source,int axis,float edge,float tolerance){
  int sortAxis=axis==0?1:0;
  var edgeVertices=new List<Vector3>();
  // Any vertex within tolerance of the edge line counts as lying on it.
  foreach(var vertex in source.Vertices)if(Math.Abs(AxisValue(vertex,axis)-edge)<=tolerance)edgeVertices.Add(vertex);
  // Vertices are ordered along the edge, and ties put the greatest Z first.
  edgeVertices.Sort((a,b)=>{int c=AxisValue(a,sortAxis).CompareTo(AxisValue(b,sortAxis));return c!=0?c:b.Z.CompareTo(a.Z);});
  // A vertex within tolerance of the last kept one along the edge is dropped, so stacked copies at
  // one position collapse to the highest.
  var unique=new List<Vector3>(edgeVertices.Count);foreach(var vertex in edgeVertices)if(unique.Count==0||Math.Abs(AxisValue(vertex,sortAxis)-AxisValue(unique[^1],sortAxis))>tolerance)unique.Add(vertex);return unique;
 }
 /// <summary>
 /// Any axis other than 0 or 1 reads Z.
 /// </summary>
 static float AxisValue(Vector3 v,int axis)=>axis==0?v.X:axis==1?v.Y:v.Z;
 /// <summary>
 /// Clamps the position to the map and interpolates bilinearly, with x1 and y1 clamped so reads
 /// stay in range. For x=2.25, columns 2 and 3 are weighted 0.75 and 0.25.
 /// </summary>
 static float Sample(Map a,float x,float y){x=Math.Clamp(x,0,a.Width-1);y=Math.Clamp(y,0,a.Height-1);int x0=(int)x,y0=(int)y,x1=Math.Min(x0+1,a.Width-1),y1=Math.Min(y0+1,a.Height-1);float fx=x-x0,fy=y-y0;return (a[x0,y0]+(a[x1,y0]-a[x0,y0])*fx)*(1-fy)+(a[x0,y1]+(a[x1,y1]-a[x0,y1])*fx)*fy;}
}
