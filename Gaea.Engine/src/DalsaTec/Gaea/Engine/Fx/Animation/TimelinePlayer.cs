/*
 * Plays a set of PropertyTracks against one Timeline. Each Evaluate call passes the same time to
 * every track in the order the tracks were added. The frame and timecode entry points convert
 * through the Timeline first.
 */
namespace DalsaTec.Gaea.Engine.Fx.Animation
{
    public class TimelinePlayer
    {
        private readonly Timeline _timeline;
        private readonly List<PropertyTrack> _tracks;

        public TimelinePlayer(Timeline timeline)
        {
            _timeline = timeline;
            _tracks = new List<PropertyTrack>();
        }

        public Timeline Timeline => _timeline;

        public void AddTrack(PropertyTrack track)
        {
            _tracks.Add(track);
        }

        public void Evaluate(float time)
        {
            // When two tracks drive the same property and both are in range, the value from the
            // track added later is the one left on the node.
            foreach (var track in _tracks)
                track.Evaluate(time);
        }

        public void EvaluateFrame(int frame)
        {
            Evaluate(Timeline.FrameToTime(frame));
        }

        public void EvaluateTimecode(SMPTE timecode)
        {
            Evaluate(Timeline.TimecodeToTime(timecode));
        }

        public IEnumerable<PropertyTrack> Tracks => _tracks;
        /// <summary>
        /// The node parameter is typed object, so == compares it by reference with each track's
        /// target node.
        /// </summary>
        public void MuteTracksForNode(object node)
        {
            foreach (var t in _tracks)
                if (t.TargetNode == node)
                    t.IsMuted = true;
        }
        public void UnmuteTracksForNode(object node)
        {
            foreach (var t in _tracks)
                if (t.TargetNode == node)
                    t.IsMuted = false;
        }
        public void SetMuteForProperty(object node, string propertyName, bool mute)
        {
            foreach (var t in _tracks)
                if (t.TargetNode == node && t.TargetProperty.Name == propertyName)
                    t.IsMuted = mute;
        }
        public IEnumerable<PropertyTrack> TracksForNode(object node)
           => _tracks.Where(t => t.TargetNode == node);
        /// <summary>
        /// Filtered lazily, so it reflects mute changes made after it was obtained.
        /// </summary>
        public IEnumerable<PropertyTrack> ActiveTracks =>
            _tracks.Where(t => t.IsMuted == false);
    }
}
