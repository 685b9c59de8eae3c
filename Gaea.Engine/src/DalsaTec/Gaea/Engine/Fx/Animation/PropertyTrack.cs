/*
 * Animates a single float property on a node with keyframes, and defines the plain data shapes
 * used to store that animation. On Evaluate, a PropertyTrack turns a global time into a time
 * relative to StartTime. It interpolates between the two surrounding keyframes, shaping the blend
 * with the earlier keyframe's easing curve, and writes the result into the node through
 * reflection.
 */
using System.Reflection;

namespace DalsaTec.Gaea.Engine.Fx.Animation
{
    public class KeyframeData
    {
        public float Time { get; set; }
        public float Value { get; set; }
        public Easing Easing { get; set; }
    }

    public class PropertyTrackData
    {
        public int NodeId { get; set; }
        public string PropertyName { get; set; }
        public float StartTime { get; set; }
        public float EndTime { get; set; }
        public bool IsMuted { get; set; }
        public List<KeyframeData> Keyframes { get; set; } = new();
    }
    
    public class TimelineData
    {
        public float Duration { get; set; }
        public int FPS { get; set; }
        public List<PropertyTrackData> Tracks { get; set; } = new();
    }

    public static class EasingFunctions
    {
        /// <summary>
        /// Expects t in 0..1, and every named curve returns 0 at 0 and 1 at 1; for example,
        /// EaseInOut gives 0.125 at t = 0.25 and 0.875 at t = 0.75. Unlisted values fall back to
        /// linear.
        /// </summary>
        public static float Apply(Easing easing, float t)
        {
            return easing switch
            {
                Easing.Linear => t,
                Easing.EaseIn => t * t,
                Easing.EaseOut => 1f - (1f - t) * (1f - t),
                Easing.EaseInOut => t < 0.5f
                    ? 2f * t * t
                    : 1f - 2f * (1f - t) * (1f - t),
                Easing.QuarticInOut => t < 0.5f ? 8f * t * t * t * t : 1f - 8f * MathF.Pow(1f - t, 4),
                _ => t
            };
        }

    }

    public class Keyframe<T>
    {
        public Keyframe(float time, T value, Easing easing = Easing.Linear)
        {
            Time = time;
            Value = value;
            Easing = easing;
        }

        public float Time { get; set; }
        public T Value { get; set; }
        public Easing Easing { get; set; }
    }

    public class PropertyTrack
    {
        private readonly Node _targetNode;
        private readonly PropertyInfo _targetProperty;
        private float _start = 0;
        private float _end = 24;

        /// <summary>
        /// Keyed by time, so the keys stay in ascending order, which GetValue relies on when it
        /// walks neighbouring pairs.
        /// </summary>
        internal readonly SortedList<float, Keyframe<float>> _keyframes = new();

        public PropertyTrack()
        {

        }
        public PropertyTrack(Node node, string property)
        {
            _targetNode = node;
            _targetProperty = NodeGraphHub.FindProperty(node, property);
        }
        public PropertyTrack(Node node, PropertyInfo property)
        {
            _targetNode = node;
            _targetProperty = property;
        }

        public Node TargetNode => _targetNode;
        public PropertyInfo TargetProperty => _targetProperty;
        public float StartTime { get => _start; set => _start = value; }
        public float EndTime { get => _end; set => _end = value; }

        public IEnumerable<Keyframe<float>> Keyframes => _keyframes.Values;
        public void AddKeyframe(float time, float value, Easing easing = Easing.Linear)
        {
            // This assigns through the indexer, so a keyframe at an existing time replaces the old
            // one instead of throwing.
            _keyframes[time] = new Keyframe<float>(time, value, easing);
        }

        private bool _muted = false;
        public bool IsMuted { get => _muted; set => _muted = value; }

        public void Evaluate(float time)
        {
            if (IsMuted)
                return;

            // Outside the track's window the property is left untouched, so it keeps whatever
            // value was last written to it.
            if (time < StartTime || time > EndTime)
                return;

            if (_keyframes.Count == 0)
                return;

            // Keyframe times are relative to StartTime: with StartTime 1, a query at 1.25 looks up
            // time 0.25.
            float localTime = Math.Clamp((float)time - StartTime, 0f, EndTime - StartTime);
            var evaluated = GetValue(localTime);

            

            TargetProperty.SetValue(TargetNode, evaluated);
        }

        private float GetValue(float time)
        {
            // Before the first key the first value is held, and past the last key the final return
            // holds the last value.
            if (time <= _keyframes.Keys[0])
                return _keyframes.Values[0].Value;

            var keys = _keyframes.Keys;
            for (int i = 0; i < keys.Count - 1; i++)
            {
                float startTime = keys[i];
                float endTime = keys[i + 1];

                if (time >= startTime && time <= endTime)
                {
                    var kfA = _keyframes[startTime];
                    var kfB = _keyframes[endTime];

                    // Progress within the segment: with keys at 0 and 2, time 0.5 gives t = 0.25,
                    // and the earlier keyframe's easing reshapes that before the two values are
                    // blended.
                    float t = (time - startTime) / (endTime - startTime);
                    float eased = EasingFunctions.Apply(kfA.Easing, t);
                    return NoiseMath.Lerp(kfA.Value, kfB.Value, eased);
                }
            }

            return _keyframes.Values[^1].Value;
        }


    }
}
