// Stand-in for the native thermal-shaper erosion wrapper the Profiles node calls; its C++ core is not shipped, so the runs fail as on a machine without it.
namespace DalsaTec;

public class CppEventTS
{
}

public class ErosionWrapperTS
{
    public float[]? results;
    private CppEventTS? ev;

    public void SetEvent(CppEventTS e) => ev = e;

    public void SetVars(int resolution, float talus, float clamp, float catchmentArea, float shape)
    {
    }

    public void ErodeTerrain(ref float[] heightmap) =>
        throw new DllNotFoundException("The native erosion core (Erosion) is not shipped with this build.");
}
