using Tizen.NUI.BaseComponents;

namespace Fitness.Views
{
    /// <summary>
    /// A screen that is told when it appears on a window and when it leaves it.
    /// </summary>
    public abstract class Page : View
    {
        protected Page()
        {
            AddedToWindow += (sender, e) => OnAppearing();
            RemovedFromWindow += (sender, e) => OnDisappearing();
        }

        protected virtual void OnAppearing()
        {
        }

        protected virtual void OnDisappearing()
        {
        }
    }
}
