// Stands in for Tizen.NUI.Animation, KeyFrames and AlphaFunction: an animation moves the named float or
// Position properties of its views as the window's clock advances, then raises Finished.
using System;
using System.Collections.Generic;
using System.Reflection;
using Tizen.NUI.BaseComponents;

namespace Tizen.NUI
{
    public class Animation : IDisposable
    {
        private readonly List<Track> tracks = new List<Track>();
        private Window window;
        private int start;

        public Animation(int durationMilliSeconds)
        {
            Duration = durationMilliSeconds;
        }

        public event EventHandler Finished;

        public enum Interpolation
        {
            Linear
        }

        public int Duration { get; set; }

        public void AnimateTo(View target, string property, object destinationValue, AlphaFunction alphaFunction = null)
        {
            tracks.Add(new Track(target, property) { To = destinationValue });
        }

        public void AnimateBetween(View target, string property, KeyFrames keyFrames, Interpolation interpolation = Interpolation.Linear)
        {
            tracks.Add(new Track(target, property) { Frames = keyFrames });
        }

        /// <summary>
        /// Starts from each property's value at this moment.
        /// </summary>
        public void Play()
        {
            Stop();
            window = Window.Instance;
            // Progress is measured against Window.Time, so tracks move only when the host advances
            // the window's clock, whereas NUI animates on its own update thread.
            start = window.Time;
            tracks.ForEach(track => track.From = track.Property.GetValue(track.Target));
            window.Animations.Add(this);
        }

        /// <summary>
        /// Leaves the properties where they are and raises nothing.
        /// </summary>
        public void Stop()
        {
            window?.Animations.Remove(this);
            window = null;
        }

        /// <summary>
        /// Dispose here only stops the animation, whereas NUI's Dispose also releases the native
        /// object.
        /// </summary>
        public void Dispose() => Stop();

        internal void Step(int time)
        {
            float progress = Duration <= 0 ? 1 : Math.Min(1, (time - start) / (float)Duration);
            foreach (var track in tracks)
            {
                track.Property.SetValue(track.Target, track.Frames?.ValueAt(progress) ?? KeyFrames.Lerp(track.From, track.To, progress));
            }

            if (progress >= 1)
            {
                Stop();
                Finished?.Invoke(this, EventArgs.Empty);
            }
        }

        private sealed class Track
        {
            public Track(View target, string property)
            {
                Target = target;
                Property = target.GetType().GetProperty(property);
            }

            public View Target { get; }
            public PropertyInfo Property { get; }
            public object From { get; set; }
            public object To { get; set; }
            public KeyFrames Frames { get; set; }
        }
    }

    public class KeyFrames
    {
        private readonly List<(float Progress, object Value)> frames = new List<(float, object)>();

        public void Add(float progress, object value) => frames.Add((progress, value));

        internal object ValueAt(float progress)
        {
            int next = frames.FindIndex(frame => frame.Progress >= progress);
            if (next <= 0)
            {
                return frames[next < 0 ? frames.Count - 1 : 0].Value;
            }

            var (from, to) = (frames[next - 1], frames[next]);
            return Lerp(from.Value, to.Value, (progress - from.Progress) / (to.Progress - from.Progress));
        }

        internal static object Lerp(object from, object to, float progress)
        {
            if (progress >= 1)
            {
                return to;
            }

            if (from is Position a && to is Position b)
            {
                return new Position(a.X + (b.X - a.X) * progress, a.Y + (b.Y - a.Y) * progress, a.Z + (b.Z - a.Z) * progress);
            }

            float start = Convert.ToSingle(from);
            return start + (Convert.ToSingle(to) - start) * progress;
        }
    }

    public class AlphaFunction
    {
        /// <summary>
        /// Only Linear is used, so every alpha function of the stand-in is linear.
        /// </summary>
        public AlphaFunction(BuiltinFunctions function)
        {
        }

        public enum BuiltinFunctions
        {
            Linear
        }
    }
}
