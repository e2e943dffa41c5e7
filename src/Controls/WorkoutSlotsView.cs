using Tizen.NUI.BaseComponents;
using Tizen.NUI.Binding;

namespace Fitness.Controls
{
    /// <summary>
    /// Its children named PreviewStub and CameraStub mark the places of the trainer video and the camera
    /// overlay.
    /// </summary>
    public class WorkoutSlotsView : View
    {
        public View PreviewStub => FindChildByName(nameof(PreviewStub));

        public View CameraStub => FindChildByName(nameof(CameraStub));
    }

    public class PauseView : WorkoutSlotsView
    {
    }

    /// <summary>
    /// Shows its child named Controls while ControlsVisible is true.
    /// </summary>
    public class PlayingView : WorkoutSlotsView
    {
        public static readonly BindableProperty ControlsVisibleProperty = BindableProperty.Create(
            "ControlsVisible", typeof(bool), typeof(PlayingView), defaultValue: true, propertyChanged: OnControlsVisibleChanged);

        private static void OnControlsVisibleChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var controls = ((View)bindable).FindChildByName("Controls");
            if ((bool)newValue)
            {
                controls.Show();
            }
            else
            {
                controls.Hide();
            }
        }
    }
}
