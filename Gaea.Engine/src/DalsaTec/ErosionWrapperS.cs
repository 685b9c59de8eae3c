/*
 * Holds the settings and callback hooks for a snow erosion run. CppEventS wraps a single event
 * that carries a double. ErosionWrapperS receives such an event through SetEvent and an optional
 * abort-check delegate, and SetVars copies the run parameters into its fields. How SetVars
 * converts the durations depends on the version chosen at construction. ErodeTerrain always throws
 * DllNotFoundException, so nothing reads these fields in the code shown here.
 */
using System.Runtime.InteropServices;

namespace DalsaTec;

public class CppEventS
{
    public delegate void Del(double value);
    public event Del? E;
    /// <summary>
    /// Both raise_E and fire invoke the same event, and the null-conditional call makes either one
    /// do nothing when no handler is subscribed.
    /// </summary>
    protected void raise_E(double value0) => E?.Invoke(value0);
    public void fire(double i) => E?.Invoke(i);
}

public class ErosionWrapperS
{
    public delegate void DMsg(double i);
    /// <summary>
    /// U1 marshals the returned bool as one byte, which matters when the delegate is handed to
    /// native code.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public delegate bool AbortCheckDelegate();
    public CppEventS? ev;
    public AbortCheckDelegate? AbortCheck;
    public float[]? results;
    public float[]? snow;
    public float[]? hardmask;
    public float[]? softmask;
    /// <summary>
    /// This matches the default constructor, which also sets version to 1.
    /// </summary>
    public static int latestVersion = 1;
    /// <summary>
    /// SetVars checks only for 0 here; any other value, including a negative one, takes the
    /// integer-duration path.
    /// </summary>
    protected int version;
    protected unsafe Erosion* erosion;
    protected int m_resolution;
    protected int m_seed;
    protected double m_size;
    protected double m_scale;
    protected int m_iduration;
    protected int m_isnowfall_duration;
    protected int m_ipost_snowfall_duration;
    protected double m_duration;
    protected double m_snowfall_duration;
    protected double m_post_snowfall_duration;
    protected double m_snowfall_intensity;
    protected double m_melting;
    protected double m_snow_line;
    protected double m_rock_softness;
    protected double m_fluvial_erosion_strength;
    protected double m_downcutting;
    protected double m_base_level;
    protected bool m_enable_thermal;
    protected double m_thermal_erosion_strength;
    protected double m_thermal_rock_angle;
    protected double m_talus_angle;
    protected double m_debris_size;
    protected double m_flow_volume;
    protected bool m_mask_by_shader;
    protected bool m_invert_mask;
    protected int m_masking_mode;
    protected bool m_mask_as_thermal_erosion_strength;
    protected int m_thermal_model;
    protected bool m_rivers_mode;
    protected double m_lakes;
    protected double m_rivers_depth;
    protected double m_rivers_width;
    protected double m_headwaters_density;
    protected bool m_laminar_flow;
    protected double m_randomness;
    protected int m_threads;
    protected bool m_snowfall_mask;
    protected bool m_melt_mask;
    protected double m_height_range;
    protected int m_snow_output;

    public ErosionWrapperS()
    {
        version = 1;
    }

    public ErosionWrapperS(int version)
    {
        this.version = version;
    }

    /// <summary>
    /// This replaces any event set earlier; it does not combine the two.
    /// </summary>
    public void SetEvent(CppEventS e)
    {
        ev = e;
    }
    /// <summary>Runs the native snow erosion core; it is C++ that is not shipped, so the call fails as on a machine without it.</summary>
    public void ErodeTerrain(ref float[] heightmap, ref float[] snowmask, ref float[] meltmask, bool @fixed) =>
        throw new System.DllNotFoundException("The native erosion core (Erosion) is not shipped with this build.");
    public void SetVars(int resolution, int seed, double size, double scale, double duration, double snowfall_duration, double snowfall_intensity, double post_snowfall_duration, double melting, double snow_line, double rock_softness, double fluvial_erosion_strength, double downcutting, double base_level, [MarshalAs(UnmanagedType.U1)] bool enable_thermal, double thermal_erosion_strength, double thermal_rock_angle, double talus_angle, double debris_size, double flow_volume, [MarshalAs(UnmanagedType.U1)] bool mask_by_shader, [MarshalAs(UnmanagedType.U1)] bool invert_mask, int masking_mode, [MarshalAs(UnmanagedType.U1)] bool mask_as_thermal_erosion_strength, int thermal_model, [MarshalAs(UnmanagedType.U1)] bool rivers_mode, double lakes, double rivers_depth, double rivers_width, double headwaters_density, [MarshalAs(UnmanagedType.U1)] bool laminar_flow, double randomness, [MarshalAs(UnmanagedType.U1)] bool use_snowfall_area, [MarshalAs(UnmanagedType.U1)] bool use_melt_area, double height_range, int snow_output)
	{
        m_resolution = resolution;
        m_seed = seed;
        m_size = size;
        m_scale = scale;
        // Each branch fills only its own duration fields. Version 0 leaves the integer durations
        // as they were, and other versions leave m_duration and m_snowfall_duration as they were.
        if (version == 0)
        {
            // The float literals are widened to double, so float rounding carries into the result.
            // For example, snowfall 0.5 and post 1.0 give about 0.055 + 0.121 = 0.176.
            m_duration = snowfall_duration * 0.11f + post_snowfall_duration * 0.121f;
            m_snowfall_duration = snowfall_duration;
        }
        else
        {
            // The cast truncates toward zero. For example, 0.5 × 1.1 × 256 = 140.8 becomes 140, so
            // negative inputs give negative step counts.
            int isnow = (int)(snowfall_duration * 1.1 * 256);
            m_isnowfall_duration = isnow;
            int ipost = (int)(post_snowfall_duration * 1.1 * 256);
            m_ipost_snowfall_duration = ipost;
            // Continuing the example, a post duration of 1.0 gives 281 (from 281.6), so the total
            // is 140 + 281 = 421.
            m_iduration = ipost + isnow;
        }
        m_snowfall_intensity = snowfall_intensity;
        m_melting = melting;
        m_snow_line = snow_line;
        m_rock_softness = rock_softness;
        m_fluvial_erosion_strength = fluvial_erosion_strength;
        m_downcutting = downcutting;
        m_base_level = base_level;
        m_enable_thermal = enable_thermal;
        m_thermal_erosion_strength = thermal_erosion_strength;
        m_thermal_rock_angle = thermal_rock_angle;
        m_talus_angle = talus_angle;
        m_debris_size = debris_size;
        m_flow_volume = flow_volume;
        m_mask_by_shader = mask_by_shader;
        m_invert_mask = invert_mask;
        m_masking_mode = masking_mode;
        m_mask_as_thermal_erosion_strength = mask_as_thermal_erosion_strength;
        m_thermal_model = thermal_model;
        m_rivers_mode = rivers_mode;
        m_lakes = lakes;
        m_rivers_depth = rivers_depth;
        m_rivers_width = rivers_width;
        m_headwaters_density = headwaters_density;
        m_laminar_flow = laminar_flow;
        m_randomness = randomness;
        // The use_*_area flags are stored under the *_mask field names.
        m_snowfall_mask = use_snowfall_area;
        m_melt_mask = use_melt_area;
        m_height_range = height_range;
        m_snow_output = snow_output;
	}

    /// <summary>
    /// Its signature matches AbortCheckDelegate, including the one-byte bool return, so it can be
    /// assigned to AbortCheck.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    protected bool ReturnFalse() => false;
}
