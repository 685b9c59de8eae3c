/*
 * Represents an hours:minutes:seconds:frames timecode and converts it to and from seconds at a
 * given frame rate. AnimationTest builds two property tracks on a node, adds them to a
 * TimelinePlayer and steps the player through time.
 */
using System;
using System.Linq;

namespace DalsaTec.Gaea.Engine.Fx.Animation
{
    public readonly struct SMPTE
    {
        private readonly int _hours;
        private readonly int _minutes;
        private readonly int _seconds;
        private readonly int _frames;

        public SMPTE(int hours, int minutes, int seconds, int frames)
        {
            _hours = hours;
            _minutes = minutes;
            _seconds = seconds;
            _frames = frames;
        }

        public int Hours => _hours;
        public int Minutes => _minutes;
        public int Seconds => _seconds;
        public int Frames => _frames;

        public override string ToString()
        {
            return $"{Hours:00}:{Minutes:00}:{Seconds:00}:{Frames:00}";
        }

        /// <summary>
        /// Truncates to whole frames, then splits them. At 30 fps, 65.5 s is 1965 frames, which
        /// gives 0 hours, 1965/1800 % 60 = 1 minute, 65 % 60 = 5 seconds and 1965 % 30 = 15 frames,
        /// or 00:01:05:15.
        /// </summary>
        public static SMPTE FromSeconds(float time, int fps)
        {
            int totalFrames = (int)(time * fps);

            int hours = totalFrames / (3600 * fps);
            int minutes = (totalFrames / (60 * fps)) % 60;
            int seconds = (totalFrames / fps) % 60;
            int frames = totalFrames % fps;

            return new SMPTE(hours, minutes, seconds, frames);
        }

        public static float ToSeconds(SMPTE tc, int fps)
        {
            return (
                tc.Hours * 3600 * fps +
                tc.Minutes * 60 * fps +
                tc.Seconds * fps +
                tc.Frames
            ) / (float)fps;
        }
        public static SMPTE Parse(string timecode)
        {
            // Empty segments are dropped before the count check, so text with a doubled colon can
            // still yield four numbers; a non-numeric segment makes int.Parse throw.
            var parts = timecode.Split(':', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
            if (parts.Length != 4)
                throw new FormatException("Timecode format should be HH:MM:SS:FF");

            return new SMPTE(parts[0], parts[1], parts[2], parts[3]);
        }
    }

    class AnimationTest
    {
        internal void TestAnimation(Node erosionNode)
        {
            var fadePreview = new PropertyTrack(erosionNode, NodeGraphHub.FindProperty(erosionNode, "FadePreview"))
            {
                StartTime = 0f,
                EndTime = 2f,
            };
            fadePreview.AddKeyframe(0f, 0f, Easing.Linear);
            fadePreview.AddKeyframe(2f, 1f, Easing.EaseInOut);

            var strength = new PropertyTrack(erosionNode, NodeGraphHub.FindProperty(erosionNode, "Strength"))
            {
                StartTime = 1f,
                EndTime = 1.5f,
            };
            // These times are local to StartTime 1, and EndTime 1.5 limits local time to 0..0.5,
            // so global time 1.25 looks up 0.25 within the 0–1.5 segment.
            strength.AddKeyframe(0f, 0.5f, Easing.EaseIn);
            strength.AddKeyframe(1.5f, 1.2f, Easing.EaseInOut);

            // Set up a Timeline
            var timeline = new Timeline(durationSeconds: 2.0f, fps: 30);

            // Create player and add tracks
            var player = new TimelinePlayer(timeline);
            player.AddTrack(fadePreview);
            player.AddTrack(strength);
            

            // Evaluate over time
            for (int frame = 0; frame <= 235; frame++)
            {
                // Steps of 1/48 s over frames 0 to 235 cover about 0 to 4.9 s; each track writes
                // only while the time falls inside its own window.
                float time = frame / 48f;
                player.Evaluate(time);
            }
        }
    }
}
