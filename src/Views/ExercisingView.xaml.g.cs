// What Tizen's XAML build generates from ExercisingView.xaml: a field for each x:Name and
// InitializeComponent, which loads the embedded XAML into the page.
namespace Fitness.Views
{
    public partial class ExercisingView
    {
        private global::Fitness.Controls.LoadingView LoadingView;
        private global::Fitness.Controls.PlayingView PlayingView;
        private global::Fitness.Controls.PauseView PauseView;
        private global::Fitness.Controls.TrainerVideoView Preview;
        private global::Tizen.NUI.BaseComponents.View cameraOverlayView;
        private global::Fitness.Controls.CameraView cameraView;

        private void InitializeComponent()
        {
            global::Tizen.NUI.Xaml.Extensions.LoadFromXaml(this, typeof(ExercisingView));
            LoadingView = global::Tizen.NUI.Binding.NameScopeExtensions.FindByName<global::Fitness.Controls.LoadingView>(this, "LoadingView");
            PlayingView = global::Tizen.NUI.Binding.NameScopeExtensions.FindByName<global::Fitness.Controls.PlayingView>(this, "PlayingView");
            PauseView = global::Tizen.NUI.Binding.NameScopeExtensions.FindByName<global::Fitness.Controls.PauseView>(this, "PauseView");
            Preview = global::Tizen.NUI.Binding.NameScopeExtensions.FindByName<global::Fitness.Controls.TrainerVideoView>(this, "Preview");
            cameraOverlayView = global::Tizen.NUI.Binding.NameScopeExtensions.FindByName<global::Tizen.NUI.BaseComponents.View>(this, "cameraOverlayView");
            cameraView = global::Tizen.NUI.Binding.NameScopeExtensions.FindByName<global::Fitness.Controls.CameraView>(this, "cameraView");
        }
    }
}
