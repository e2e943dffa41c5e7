using System;
using Tizen.NUI;
using Tizen.NUI.BaseComponents;

namespace Fitness.Controls
{
    /// <summary>
    /// Fills its child named Bar over LoadingTime, then hides itself and raises Loaded. It loads once by
    /// itself when it first joins a window.
    /// </summary>
    public class LoadingView : View
    {
        /// <summary>
        /// In milliseconds.
        /// </summary>
        public const int LoadingTime = 1500;

        private Animation animation;

        public LoadingView()
        {
            AddedToWindow += OnAddedToWindow;
        }

        public event EventHandler Loaded;

        public void StartLoading()
        {
            var bar = FindChildByName("Bar");
            animation?.Dispose();
            bar.ScaleX = 0;
            animation = new Animation(LoadingTime);
            animation.AnimateTo(bar, nameof(bar.ScaleX), 1f);
            animation.Finished += OnFinished;
            animation.Play();
        }

        private void OnAddedToWindow(object sender, EventArgs e)
        {
            AddedToWindow -= OnAddedToWindow;
            StartLoading();
        }

        private void OnFinished(object sender, EventArgs e)
        {
            Hide();
            Loaded?.Invoke(this, EventArgs.Empty);
        }
    }
}
