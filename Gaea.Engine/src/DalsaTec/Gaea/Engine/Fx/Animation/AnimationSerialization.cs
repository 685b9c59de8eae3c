/*
 * Converts animation tracks and timelines into plain data objects and back. Export turns each
 * PropertyTrack into a PropertyTrackData through ToData, which stores the property by name and the
 * node by its Id. Import rebuilds a Timeline from the stored duration and FPS. It then looks each
 * node up in NodeQueries.NodeMap by that Id and passes it to FromData, which resolves the property
 * name through NodeGraphHub.FindProperty. Those nodes must already be in NodeQueries.NodeMap
 * before Import runs.
 */
namespace DalsaTec.Gaea.Engine.Fx.Animation
{
    public static class AnimationSerialization
    {
        public static PropertyTrackData ToData(PropertyTrack track, int nodeId)
        {
            return new PropertyTrackData
            {
                NodeId = nodeId,
                PropertyName = track.TargetProperty.Name,
                StartTime = track.StartTime,
                EndTime = track.EndTime,
                IsMuted = track.IsMuted,
                Keyframes = track.Keyframes.Select(k => new KeyframeData
                {
                    Time = k.Time,
                    Value = k.Value,
                    Easing = k.Easing
                }).ToList()
            };
        }

        public static PropertyTrack FromData(PropertyTrackData data, Node targetNode)
        {
            var prop = NodeGraphHub.FindProperty(targetNode, data.PropertyName);

            var track = new PropertyTrack(targetNode, prop)
            {
                StartTime = data.StartTime,
                EndTime = data.EndTime,
                IsMuted = data.IsMuted
            };

            foreach (var kf in data.Keyframes)
                track.AddKeyframe(kf.Time, kf.Value, kf.Easing);

            return track;
        }
        public static TimelineData Export(Timeline timeline, IEnumerable<PropertyTrack> tracks)
        {
            return new TimelineData
            {
                Duration = timeline.Duration,
                FPS = timeline.FPS,
                Tracks = tracks.Select(t => ToData(t, t.TargetNode.Id)).ToList()
            };
        }
        public static (Timeline timeline, List<PropertyTrack> tracks) Import(TimelineData data)
        {
            var timeline = new Timeline(data.Duration, data.FPS);
            var tracks = data.Tracks.Select(td =>
            {
                var node = NodeQueries.NodeMap[td.NodeId];
                return FromData(td, node);
            }).ToList();
            return (timeline, tracks);
        }
    }




}
