// Stands in for Tizen.NUI.Window, Tizen.NUI.Timer and NUI's main loop. The host adds views, feeds key
// and touch events and advances the clock; each frame lays out views that moved or were resized,
// fires due timers and steps running animations. Nothing runs on another thread.
using System;
using System.Collections.Generic;
using System.Threading;
using Tizen.NUI.BaseComponents;

namespace Tizen.NUI
{
    public class Window
    {
        /// <summary>
        /// Length of one frame of the clock, in milliseconds.
        /// </summary>
        public const int FrameTime = 16;

        private readonly List<View> views = new List<View>();
        internal readonly List<Timer> Timers = new List<Timer>();
        internal readonly List<Animation> Animations = new List<Animation>();

        private readonly MainLoopContext mainLoop = new MainLoopContext();

        public Window()
        {
            Instance = this;
            SynchronizationContext.SetSynchronizationContext(mainLoop);
        }

        public event EventHandler<KeyEventArgs> KeyEvent;
        public event EventHandler<TouchEventArgs> TouchEvent;

        public static Window Instance { get; private set; }

        public float Dpi { get; set; } = 240;

        /// <summary>
        /// The main loop's clock, in milliseconds since the window was made.
        /// </summary>
        public int Time { get; private set; }

        public void Add(View view)
        {
            views.Add(view);
            view.Attach(this);
        }

        public void Remove(View view)
        {
            if (views.Remove(view))
            {
                view.Detach();
            }
        }

        public void FeedKey(Key key) => KeyEvent?.Invoke(this, new KeyEventArgs { Key = key });

        public void FeedTouch() => TouchEvent?.Invoke(this, new TouchEventArgs());

        /// <summary>
        /// Runs frames until the clock has moved on by the given time; zero runs one frame in place.
        /// </summary>
        public void Advance(int milliseconds)
        {
            int end = Time + milliseconds;
            do
            {
                Time = Math.Min(end, Time + FrameTime);
                Array.ForEach(views.ToArray(), view => view.Layout());
                Array.ForEach(Timers.ToArray(), timer => timer.Step(Time));
                Array.ForEach(Animations.ToArray(), animation => animation.Step(Time));
                mainLoop.RunPosted();
            }
            while (Time < end);
        }

        public class KeyEventArgs : EventArgs
        {
            public Key Key { get; set; }
        }

        public class TouchEventArgs : EventArgs
        {
        }

        /// <summary>
        /// NUI's main-loop context: posted work, such as an await's continuation, waits in a queue and
        /// runs at the end of the frame, after the code that posted it has returned.
        /// </summary>
        private sealed class MainLoopContext : SynchronizationContext
        {
            private readonly Queue<(SendOrPostCallback, object)> posted = new Queue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => posted.Enqueue((d, state));

            internal void RunPosted()
            {
                while (posted.TryDequeue(out var work))
                {
                    work.Item1(work.Item2);
                }
            }
        }
    }

    public class Timer : IDisposable
    {
        private Window window;
        private int due;

        public Timer(uint milliSecond)
        {
            Interval = milliSecond;
        }

        public event EventHandlerWithReturnType<object, TickEventArgs, bool> Tick;

        public uint Interval { get; set; }

        public bool IsRunning() => window != null;

        public void Start()
        {
            Stop();
            window = Window.Instance;
            due = window.Time + (int)Interval;
            window.Timers.Add(this);
        }

        public void Stop()
        {
            window?.Timers.Remove(this);
            window = null;
        }

        public void Dispose() => Stop();

        internal void Step(int time)
        {
            while (IsRunning() && time >= due)
            {
                due += (int)Interval;
                if (Tick?.Invoke(this, new TickEventArgs()) != true)
                {
                    Stop();
                }
            }
        }

        public class TickEventArgs : EventArgs
        {
        }
    }
}
