// Stand-in for the native water-erosion wrapper (lakes, sea edge fill) the water nodes call; its C++ core is not shipped, so the runs fail as on a machine without it.
namespace DalsaTec;

public class CppEventW
{
}

public class ErosionWrapperW
{
    public float[]? results;
    public float[]? depth;
    public float[]? shore;
    public float[]? surface;
    private CppEventW? ev;

    public void SetEvent(CppEventW e) => ev = e;

    public void SetVars(int resolution, float precipitation, float waterFloor, float smallLakes, float shoreSize, float altitudeBias, float sizeBias, bool precipitationMap, float width, float height)
    {
    }

    public void ErodeTerrain(ref float[] heightmap, ref float[] precipitation, bool @fixed) =>
        throw new DllNotFoundException("The native erosion core (Erosion) is not shipped with this build.");

    public void EdgeFill(float[] heightmap, float level, bool @fixed, float[]? edgeMap) =>
        throw new DllNotFoundException("The native erosion core (Erosion) is not shipped with this build.");
}
