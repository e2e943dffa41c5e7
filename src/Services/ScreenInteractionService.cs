using Fitness.Models;
using System;
using Tizen.NUI;

namespace Fitness.Services
{
    /// <summary>
    /// Reports Activated on every key press or touch on the window, and Deactivated when the idle timer
    /// runs out.
    /// </summary>
    public class ScreenInteractionService : IDisposable
    {
        /// <summary>
        /// Time without input before Deactivated, in milliseconds.
        /// </summary>
        public const uint IdleTime = 5000;

        private readonly Window window = Window.Instance;
        private readonly Timer timer = new Timer(IdleTime);

        public ScreenInteractionService()
        {
            timer.Tick += OnTick;
            window.KeyEvent += OnKeyEvent;
            window.TouchEvent += OnTouchEvent;
        }

        public event EventHandler<ScreenInteractionState> ScreenInteractionStateChanged;

        /// <summary>
        /// Starts the idle timer, or starts it over if it is running.
        /// </summary>
        public void StartTimer()
        {
            timer.Start();
        }

        public void StopTimer()
        {
            timer.Stop();
        }

        public void Dispose()
        {
            window.KeyEvent -= OnKeyEvent;
            window.TouchEvent -= OnTouchEvent;
            timer.Dispose();
        }

        private bool OnTick(object source, Timer.TickEventArgs e)
        {
            ScreenInteractionStateChanged?.Invoke(this, ScreenInteractionState.Deactivated);
            return false;
        }

        private void OnKeyEvent(object sender, Window.KeyEventArgs e)
        {
            if (e.Key.State == Key.StateType.Down)
            {
                ScreenInteractionStateChanged?.Invoke(this, ScreenInteractionState.Activated);
            }
        }

        private void OnTouchEvent(object sender, Window.TouchEventArgs e)
        {
            ScreenInteractionStateChanged?.Invoke(this, ScreenInteractionState.Activated);
        }
    }
}
