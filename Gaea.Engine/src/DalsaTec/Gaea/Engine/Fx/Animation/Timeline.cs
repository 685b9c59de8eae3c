/*
 * Holds a duration and frame rate, and converts between seconds, frame numbers and SMPTE timecodes
 * at that rate. TimeToFrame truncates, so 1.99 s at 30 fps is frame 59.
 */
namespace DalsaTec.Gaea.Engine.Fx.Animation
{
    public class Timeline
    {
        private readonly int _fps;
        private readonly float _duration;
        public Timeline(float durationSeconds, int fps)
        {
            _fps = fps;
            _duration = durationSeconds;
        }
        public int FPS => _fps;
        public float Duration => _duration;

        public int TimeToFrame(float time) => (int)(time * FPS);
        public float FrameToTime(int frame) => frame / (float)FPS;

        public SMPTE TimeToTimecode(float time) => SMPTE.FromSeconds(time, FPS);
        public float TimecodeToTime(SMPTE timecode) => SMPTE.ToSeconds(timecode, FPS);
    }

}
