/* The debris simulation the Debris node runs (gw) and what its rock painter (Scatters.RenderRockColored) reads: the workspace maps, one resting piece (Cast) and the shared warp field. */
using System.Numerics;
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Nodes.Core;

// The maps a resting piece is drawn into: the terrain and the coverage of rock.
internal sealed class Workspace(Map height, Map rockmap)
{
    internal Map Height { get; } = height;
    internal Map Rockmap { get; } = rockmap;

    // One piece at rest: Size and Height in world units, Direction the world width and ImageHeight the world height that convert them to pixels and map units.
    internal sealed class Cast
    {
        internal int Seed;
        internal float Size, Direction, HeightVariance, Height, ImageHeight, RandomNumber;
        internal Vector2 Position;
    }
}

// Two noise displacement fields (x and y, about -0.5..0.5) that roughen the rock outlines; the shape index adds octaves.
internal sealed class Warpfield(int seed, int mode)
{
    internal readonly Map warpX = Field(seed, mode), warpY = Field(seed + 1, mode);

    private static Map Field(int seed, int mode) =>
        Generators.Noise(512, 0.1f, 2 + Math.Max(mode, 0), 0.5f, PerlinNoiseType.FBM, seed, NoiseWarpType.None, 0f, 0f, 1, 1f, 1f, default, default, default) - 0.5f;
}

// Pieces dropped from a height over the terrain fall, bounce (restitution) and slide downhill (friction) until they rest; each is drawn into the terrain in turn, so later pieces pile on earlier ones.
internal sealed class gw
{
    // csi pieces, csj seed, csk friction, csr restitution, css debris scale, csl/csm world width/height, csn/cso largest/smallest size, csp size distribution, csq draw still rocks, cst repeats, csu drop height.
    internal sealed class hc
    {
        internal int csi, csj, css, csp, cst;
        internal float csk, csr, csl, csm, csn, cso, csu;
        internal bool csq;
    }

    private readonly Map? scatter, scatter2;
    private readonly hc p;
    private readonly Action<Workspace, Workspace.Cast> render;

    internal Map crr { get; }
    internal Map cru { get; }

    internal gw(Map input, Map? scatter, Map? scatter2, hc parameters, Action<Workspace, Workspace.Cast> render)
    {
        crr = input.Copy();
        cru = new Map(input.Resolution);
        cru.Clear();
        this.scatter = scatter;
        this.scatter2 = scatter2;
        p = parameters;
        this.render = render;
    }

    // Runs the simulation; each resting piece's pixel position and height go into the point cloud when one is given.
    internal void cry(List<Vector3>? pointCloud)
    {
        int w = crr.Width, h = crr.Height;
        var rand = new XorShift64Star(p.csj);
        var workspace = new Workspace(crr, cru);
        float metresPerPixel = p.csl / w, g = 9.81f, dt = 0.1f;
        float Ground(Vector2 q) => crr.InterpolateBilinear(q) * p.csm;
        for (int n = 0; n < p.csi; n++)
        {
            var pos = new Vector2(rand.NextFloat() * (w - 1), rand.NextFloat() * (h - 1));
            float u = rand.NextFloat();
            // Natural sizes favour small pieces; uniform ones spread evenly between the bounds.
            float size = p.cso + (p.csn - p.cso) * (p.csp == (int)DalsaTec.Gaea.Engine.SyclFunctions.Debris.SizeDistribution.Natural ? u * u * u : u);
            int seed = rand.NextInt();
            float variance = rand.NextFloat(), colour = rand.NextFloat();
            // The scatter maps give the chance a piece starts at that spot.
            if ((scatter != null && rand.NextFloat() > scatter[(int)pos.X, (int)pos.Y]) || (scatter2 != null && rand.NextFloat() > scatter2[(int)pos.X, (int)pos.Y])) continue;
            var start = pos;
            float z = Ground(pos) + p.csu * size, vz = 0f;
            var v = Vector2.Zero;
            bool inside = true;
            for (int step = 0; step < 512; step++)
            {
                float ground = Ground(pos);
                if (z > ground + 1e-3f) vz -= g * dt;
                else
                {
                    z = ground;
                    if (vz < 0f) vz = -vz * p.csr;
                    int x0 = Math.Clamp((int)pos.X, 1, w - 2), y0 = Math.Clamp((int)pos.Y, 1, h - 2);
                    var slope = new Vector2(crr[x0 + 1, y0] - crr[x0 - 1, y0], crr[x0, y0 + 1] - crr[x0, y0 - 1]) * (p.csm / (2f * metresPerPixel));
                    v = (v - slope * g * dt) * (1f - p.csk);
                    if (v.Length() < 0.05f && vz < 0.05f) break;
                }
                pos += v * dt / metresPerPixel;
                z += vz * dt;
                if (pos.X < 0 || pos.Y < 0 || pos.X > w - 1 || pos.Y > h - 1) { inside = false; break; }
            }
            // A piece that came to rest where it landed is drawn only when still rocks are asked for.
            if (!inside || (!p.csq && Vector2.Distance(start, pos) * metresPerPixel < size)) continue;
            render(workspace, new Workspace.Cast { Seed = seed, Size = size, Direction = p.csl, HeightVariance = variance, Height = size, ImageHeight = p.csm, RandomNumber = colour, Position = pos });
            pointCloud?.Add(new Vector3(pos.X, pos.Y, crr.InterpolateBilinear(pos)));
        }
    }
}
