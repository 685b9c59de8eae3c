/*
 * Holds erosion settings for a native erosion routine and relays progress-style double values to
 * managed subscribers. CppEvent keeps a locked multicast delegate that can be raised through
 * raise_E or fire. ErosionWrapper stores every tuning value in private fields through one of two
 * SetVars overloads, which must run before ErodeTerrain. The three-argument ErodeTerrain forwards
 * to the overload that also takes a normal map, passing null for it. The wrapper also keeps an
 * unsafe pointer to an Erosion object and public result arrays.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DalsaTec
{    
    /// <summary>
    /// Event holder whose add, remove and raise accessors are written out by hand, so subscribers
    /// live in the single private handlers delegate.
    /// </summary>
    public class CppEvent
    {
        //define el tipo del delegado
        public delegate void Del(double v);
        //defien el eventohandler
        private Del handlers;

        //define el evento para el desarrollador
        public event CppEvent.Del E {
            // Synchronized locks on this instance, so two threads subscribing at once cannot both
            // read the old delegate and lose one of the additions.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add{
                // Delegate.Combine builds a new delegate instead of changing the old one; when
                // handlers is null it simply returns value.
                handlers = (CppEvent.Del)Delegate.Combine(handlers, value);
            }
            // Uses the same instance lock as add, so a removal cannot interleave with an addition.
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove{
                // Delegate.Remove returns null once the last subscriber is gone, which is why both
                // raise paths check for null.
                handlers = (CppEvent.Del)Delegate.Remove(handlers, value);
            }
        }

        //define el raise_event para c++
        [SpecialName]
        protected void raise_E(double value0)
        {
            // Copying to a local means a concurrent remove that sets handlers to null between the
            // check and the call cannot cause a null dereference.
            Del handler = handlers;
            if (handler != null) {
                // Runs each subscriber in the order it was added; an exception in one stops the
                // later ones and reaches the caller.
                handler(value0);
            }
        }

        //define el método que dispara el evento
        public void fire(double i)
        {
            // Same snapshot-then-invoke pattern as raise_E, but public, so managed code can raise
            // the event without the protected accessor.
            Del handler = handlers;
            if (handler != null)
                handler(i);
        }

    }

    //wrapper for the erosion class
    public partial class ErosionWrapper
    {
        //declare event
        public CppEvent ev;

        public delegate void DMsg(double i);
        /// <summary>
        /// Marshals the returned bool as one byte when the delegate crosses into native code,
        /// matching a C++ bool instead of the four-byte default.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public delegate bool AbortCheckDelegate();
        /// <summary>
        /// Public and unset by the constructor; ReturnFalse has a matching signature and would act
        /// as a check that never asks to abort.
        /// </summary>
        public AbortCheckDelegate AbortCheck;
        public float[] results, wear, deposit, flow;

        //empty constructor assigns nothing to the object
        //you have to populate it by calling SetVars at least once
        //before calling ErodeTerrain
        public ErosionWrapper()
        {
        }

        // Set the CppEvent to send messages.
        public void SetEvent(CppEvent e)
        {
            // Replaces any earlier CppEvent reference; passing null leaves the wrapper with no
            // event object.
            ev = e;
        }
    
        //called to perform erosion
        public float[] ErodeTerrain(ref float[] heightmap, ref float[] mask, bool @fixed)
        {
            // A null normal map tells the four-argument overload that the caller supplies none.
            float[] normalmap = null;
            return ErodeTerrain(ref heightmap, ref mask, ref normalmap, @fixed);
        }

        /// <summary>
        /// Raw pointer to an Erosion instance, so this class must be compiled with unsafe code
        /// enabled.
        /// </summary>
        private unsafe Erosion* erosion;
        /// <summary>
        /// Private arrays, separate from the heightmap and mask passed by reference to
        /// ErodeTerrain.
        /// </summary>
        private float[] heightmap;
        private float[] mask;
        private float[] sediment_removal_mask;

        /// <summary>
        /// The trailing ranges are notes only; neither SetVars overload checks or clamps any value
        /// against them.
        /// </summary>
        private int m_resolution; //64-16384
        private int m_seed; //0-65535
        private double m_size; //0.01-10000
        private double m_scale; //0.01-1000
        private double m_duration; //0.01-8
        private double m_rock_softness; //0-1
        private double m_fluvial_erosion_strength; //0-10
        private double m_downcutting; //0-1
        private double m_base_level; //0-1
        private double m_retardation_of_downcutting; //0-1
        private bool m_enable_thermal; //false
        private double m_thermal_erosion_strength; //0-10
        private double m_thermal_rock_angle; //0-80
        private double m_talus_angle; //0-80
        private double m_thermal_size; //0-200
        private double m_flow_volume; //0-1
        private bool m_mask_by_shader; //false
        private bool m_invert_mask; //false
        private int m_masking_mode; //0-2
        private bool m_mask_as_thermal_erosion_strength; //false
        private int m_thermal_model; //0-2
        private bool m_rivers_mode; //false
        private double m_lakes; //0-1
        private double m_rivers_depth; //0-1
        private double m_rivers_width; //0-1
        private double m_headwaters_density; //0-1
        private bool m_laminar_flow; //false
        private double m_randomness; //0-1
        private int m_threads; //0-0x7fffffff
        private double m_height_range; //0-1000
        private double m_talus_settling; //0-1
        private double m_thermal_smoothness; //0-1
        private double m_debris_size; //0-10
        private bool m_thermal_detail; //false
        private double m_sediment_removal; //0.00001-10

        //call this function to set values of the member variables of this class
        //this overload sets the sediment removal to zero
        public void SetVars(int resolution, int seed, double size, double scale, double duration,
                            double rock_softness, double fluvial_erosion_strength, double downcutting,
                            double base_level, double retardation_of_downcutting, bool enable_thermal,
                            double thermal_erosion_strength, double thermal_rock_angle, double talus_angle,
                            double thermal_size, double flow_volume, bool mask_by_shader, bool invert_mask,
                            int masking_mode, bool mask_as_thermal_erosion_strength, int thermal_model,
                            bool rivers_mode, double lakes, double rivers_depth, double rivers_width,
                            double headwaters_density, bool laminar_flow, double randomness,
                            double thermal_smoothness, double talus_settling, bool thermal_detail,
                            double debris_size, double height_range)
        {
            // Plain copies with no validation. Positional callers must follow the parameter order,
            // which differs from the field order: thermal_smoothness comes before talus_settling,
            // and debris_size before height_range.
            m_resolution = resolution;
            m_seed = seed;
            m_size = size;
            m_scale = scale;
            m_duration = duration;
            m_rock_softness = rock_softness;
            m_fluvial_erosion_strength = fluvial_erosion_strength;
            m_downcutting = downcutting;
            m_base_level = base_level;
            m_retardation_of_downcutting = retardation_of_downcutting;
            m_enable_thermal = enable_thermal;
            m_thermal_erosion_strength = thermal_erosion_strength;
            m_thermal_rock_angle = thermal_rock_angle;
            m_talus_angle = talus_angle;
            m_thermal_size = thermal_size;
            m_flow_volume = flow_volume;
            m_mask_by_shader = mask_by_shader;
            m_invert_mask = invert_mask;
            m_masking_mode = masking_mode;
            m_sediment_removal = 0;
            m_mask_as_thermal_erosion_strength = mask_as_thermal_erosion_strength;
            m_thermal_model = thermal_model;
            m_rivers_mode = rivers_mode;
            m_lakes = lakes;
            m_rivers_depth = rivers_depth;
            m_rivers_width = rivers_width;
            m_headwaters_density = headwaters_density;
            m_laminar_flow = laminar_flow;
            m_randomness = randomness;
            m_height_range = height_range;
            m_talus_settling = talus_settling;
            m_thermal_smoothness = thermal_smoothness;
            m_thermal_detail = thermal_detail;
            m_debris_size = debris_size;
        }

        //this function includes a separate sediment_removal value
        public void SetVars(int resolution, int seed, double size, double scale, double duration,
                            double rock_softness, double fluvial_erosion_strength, double downcutting,
                            double base_level, double retardation_of_downcutting, bool enable_thermal,
                            double thermal_erosion_strength, double thermal_rock_angle, double talus_angle,
                            double thermal_size, double flow_volume, bool mask_by_shader, bool invert_mask,
                            int masking_mode, bool mask_as_thermal_erosion_strength, int thermal_model,
                            double sediment_removal,
                            bool rivers_mode, double lakes, double rivers_depth, double rivers_width,
                            double headwaters_density, bool laminar_flow, double randomness,
                            double thermal_smoothness, double talus_settling, bool thermal_detail,
                            double debris_size, double height_range)
        {
            // Same assignments as the first overload, except sediment_removal is a parameter
            // placed right after thermal_model instead of a fixed zero.
            m_resolution = resolution;
            m_seed = seed;
            m_size = size;
            m_scale = scale;
            m_duration = duration;
            m_rock_softness = rock_softness;
            m_fluvial_erosion_strength = fluvial_erosion_strength;
            m_downcutting = downcutting;
            m_base_level = base_level;
            m_retardation_of_downcutting = retardation_of_downcutting;
            m_enable_thermal = enable_thermal;
            m_thermal_erosion_strength = thermal_erosion_strength;
            m_thermal_rock_angle = thermal_rock_angle;
            m_talus_angle = talus_angle;
            m_thermal_size = thermal_size;
            m_flow_volume = flow_volume;
            m_mask_by_shader = mask_by_shader;
            m_invert_mask = invert_mask;
            m_masking_mode = masking_mode;
            // The only field whose value differs between the two overloads.
            m_sediment_removal = sediment_removal;
            m_mask_as_thermal_erosion_strength = mask_as_thermal_erosion_strength;
            m_thermal_model = thermal_model;
            m_rivers_mode = rivers_mode;
            m_lakes = lakes;
            m_rivers_depth = rivers_depth;
            m_rivers_width = rivers_width;
            m_headwaters_density = headwaters_density;
            m_laminar_flow = laminar_flow;
            m_randomness = randomness;
            m_height_range = height_range;
            m_talus_settling = talus_settling;
            m_thermal_smoothness = thermal_smoothness;
            m_thermal_detail = thermal_detail;
            m_debris_size = debris_size;
        }


        //returns false
        [return: MarshalAs(UnmanagedType.U1)]
        private bool ReturnFalse()
        {
            // Fits AbortCheckDelegate, including the one-byte bool return.
            return false;
        }

        /// <summary>
        /// Limits x to the range 0 to 1: 1.7 gives 1, -0.2 gives 0, 0.4 stays 0.4.
        /// </summary>
        private float clamp(float x)
        {
            // NaN fails x < 1, so it becomes 1 rather than 0.
            return x < 1 ? (x > 0 ? x : 0) : 1;
        }

    }
}
