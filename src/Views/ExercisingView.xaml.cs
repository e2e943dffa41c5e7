/*
 * Runs the workout screen through its states. A change to the bindable WorkoutState property calls
 * ExecuteNewState, which cancels any running transition and runs the step for the new state,
 * moving the camera overlay and video preview between the playing and paused layouts. The target
 * layouts are measured from stub views in PlayingView and PauseView when those views relay out,
 * and state changes are ignored until that first measurement. While the page is shown, camera
 * frames go to the view model's squat service, and screen-interaction events show or hide the user
 * interface. A XAML markup extension also builds Extents from four values converted with
 * SpUtils.SpToPixels.
 */
#pragma warning disable 1591

using Fitness.Controls;
using Fitness.Models;
using Fitness.Services;
using Fitness.ViewModels;
using System;
using System.Threading;
using System.Threading.Tasks;
using Tizen.Multimedia;
using Tizen.NUI;
using Tizen.NUI.BaseComponents;
using Tizen.NUI.Binding;
using Tizen.NUI.Xaml;

namespace Fitness.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExercisingView : Page
    {
        /// <summary>
        /// Starts at Loading, and every later change goes through OnWorkoutStateChanged.
        /// </summary>
        public static readonly BindableProperty WorkoutStateProperty =
                    BindableProperty.Create(
                        nameof(WorkoutState),
                        typeof(WorkoutState),
                        typeof(ExercisingView),
                        defaultValue: WorkoutState.Loading,
                        propertyChanged: OnWorkoutStateChanged
                    );

        /// <summary>
        /// Length in milliseconds of each scale and position animation that Animate builds.
        /// </summary>
        private const int TransitionTime = 500;
        private const string UnhandledWorkoutStateMessage = "Unhandled workout state.";
        private const string UnhandledScreenInteractionStateMessage = "Unhandled screen interaction state.";

        /// <summary>
        /// Created in Initialize and disposed with the page. Its ScreenInteractionStateChanged
        /// event is subscribed only while the page is shown.
        /// </summary>
        private ScreenInteractionService screenActivityService;
        /// <summary>
        /// Replaced on every accepted state change, so each async state step holds the token of the
        /// change that started it.
        /// </summary>
        private CancellationTokenSource source;
        /// <summary>
        /// Set by the first relayout, once the stub coordinates exist. Before that, ExecuteNewState
        /// returns at once.
        /// </summary>
        private bool isInitialized = false;
        /// <summary>
        /// Absolute position, size and scale of the camera and preview stubs in PlayingView. The
        /// Scale values here are always 1.
        /// </summary>
        private (Coordinates Preview, Coordinates Camera) playing;
        /// <summary>
        /// The same measurements taken from PauseView. Their Scale is the width ratio of pause to
        /// playing.
        /// </summary>
        private (Coordinates Preview, Coordinates Camera) pause;

        public ExercisingView()
        {
            Initialize();
        }

        protected override void Dispose(DisposeTypes type)
        {
            // Null-conditional, so disposing still reaches base.Dispose.
            screenActivityService?.Dispose();

            base.Dispose(type);
        }

        protected override void OnDisappearing()
        {
            // Frames are unhooked and the preview stopped only when it is running. The
            // screen-interaction handler is removed in every case, matching OnAppearing.
            if (cameraView.PreviewState == CameraState.Preview)
            {
                cameraView.Preview -= DetectPreview;
                cameraView.StopPreview();
            }

            screenActivityService.ScreenInteractionStateChanged -= OnScreenInteractionStateChanged;
        }

        protected override void OnAppearing()
        {
            // The preview is started only from the Created or Captured state, so a preview that is
            // already running is not started twice.
            if (cameraView.PreviewState == CameraState.Created || cameraView.PreviewState == CameraState.Captured)
            {    
                cameraView.StartPreview();
                // The handler is added only here, as OnDisappearing removes it with the preview, so
                // each frame reaches the squat service once.
                cameraView.Preview += DetectPreview;
            }

            screenActivityService.ScreenInteractionStateChanged += OnScreenInteractionStateChanged;
        }

        /// <summary>
        /// Static callback for the bindable property. The pattern checks pass only when both values
        /// are WorkoutState and the owner is this view type, and anything else is ignored.
        /// </summary>
        private static void OnWorkoutStateChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (newValue is WorkoutState newState &&
                oldValue is WorkoutState oldState &&
                bindable is ExercisingView exercisingView)
            {
                exercisingView.ExecuteNewState(newState, oldState);
            }
        }

        private void Initialize()
        {
            InitializeComponent();

            LoadingView.Loaded += OnLoaded;
            PlayingView.Relayout += OnPlayingViewRelayout;
            PauseView.Relayout += OnPlayingViewRelayout;
            PauseView.Hide();
            screenActivityService = new ScreenInteractionService();
        }

        private void ExecuteNewState(WorkoutState newState, WorkoutState oldState)
        {
            if (!isInitialized)
            {
                return;
            }

            // Any earlier animation is cancelled before the new state starts, and each task checks
            // the token of the source it started with. A fast pause then resume therefore won't
            // apply an old final layout on top of the new one.
            source?.Cancel();
            source?.Dispose();
            source = new CancellationTokenSource();

            // The inactivity timer runs only while playing: it stops when playing ends, and the
            // Playing case restarts it through ShowUserInterface.
            if (oldState == WorkoutState.Playing)
            {
                screenActivityService.StopTimer();
            }

            switch (newState)
            {
                case WorkoutState.Loading:
                    // These Execute tasks are not awaited. Each one carries on by itself and
                    // checks its own token for cancellation after its await.
                    ExecuteLoadingState(oldState);
                    break;
                case WorkoutState.Playing:
                    ExecutePlayingState(oldState);
                    ShowUserInterface();
                    break;
                case WorkoutState.OnHold:
                    ExecuteOnHoldState(oldState);
                    break;
                case WorkoutState.Paused:
                    ExecutePausedState(oldState);
                    break;
                default:
                    Logger.Warn(UnhandledWorkoutStateMessage);
                    break;
            }
        }

        private async Task ExecuteLoadingState(WorkoutState oldState)
        {
            // Captured before any await, so a later state change, which replaces source, cancels
            // this step only.
            var token = source.Token;
            Preview.Stop();
            LoadingView.Show();

            // From OnHold the layout is already the playing one. From Paused the overlay and
            // preview first animate back to their playing places.
            switch (oldState)
            {
                case WorkoutState.OnHold:
                    break;
                case WorkoutState.Paused:
                    var (previewScale, previewPosition) = Animate(Preview, pause.Preview, playing.Preview, token);
                    var (overlayScale, overlayPosition) = Animate(cameraOverlayView, pause.Camera, playing.Camera, token);
                    await Task.WhenAll(previewScale, previewPosition, overlayScale, overlayPosition);
                    PauseView.Hide();
                    PlayingView.Show();
                    if (!token.IsCancellationRequested)
                    {
                        // The final layout is snapped into place only if no newer state cancelled
                        // this step.
                        SetPositionAndSize(WorkoutState.Playing);
                    }
                    break;
                default:
                    Logger.Warn(UnhandledWorkoutStateMessage);
                    break;
            }

            // Each Loaded raise moves the view model to Playing once, because OnLoaded
            // unsubscribes itself, so it is subscribed again here for the next load.
            LoadingView.StartLoading();
            LoadingView.Loaded += OnLoaded;
        }

        private async Task ExecutePlayingState(WorkoutState oldState)
        {
            var token = source.Token;
            switch (oldState)
            {
                // Nothing is done here for Loading, because OnLoaded already starts the workout
                // when loading ends.
                case WorkoutState.Loading:
                    break;
                case WorkoutState.OnHold:
                    StartWorkout();
                    break;
                case WorkoutState.Paused:
                    var (previewScale, previewPosition) = Animate(Preview, pause.Preview, playing.Preview, token);
                    var (overlayScale, overlayPosition) = Animate(cameraOverlayView, pause.Camera, playing.Camera, token);
                    await Task.WhenAll(previewScale, previewPosition, overlayScale, overlayPosition);
                    PauseView.Hide();
                    PlayingView.Show();
                    if (!token.IsCancellationRequested)
                    {
                        SetPositionAndSize(WorkoutState.Playing);
                        // After a pause, the squat service restarts only once the views are back
                        // in their playing layout.
                        StartWorkout();
                    }
                    break;
                default:
                    Logger.Warn(UnhandledWorkoutStateMessage);
                    break;
            }

            // Playback resumes unless a newer state cancelled the transition.
            if (!token.IsCancellationRequested)
            {
                Preview.Play();
            }
        }

        /// <summary>
        /// Hold keeps the current layout, and only pauses the video and the squat service. Any
        /// other previous state is only logged.
        /// </summary>
        private void ExecuteOnHoldState(WorkoutState oldState)
        {
            switch (oldState)
            {
                case WorkoutState.Playing:
                    Preview.Pause();
                    StopWorkout();
                    break;
                default:
                    Logger.Warn(UnhandledWorkoutStateMessage);
                    break;
            }
        }

        private async Task ExecutePausedState(WorkoutState oldState)
        {
            var token = source.Token;
            switch (oldState)
            {
                case WorkoutState.Playing:
                    // The views are switched and the workout stopped before the animation, so the
                    // pause screen shows at once while the overlay and preview shrink into it.
                    Preview.Pause();
                    PlayingView.Hide();
                    PauseView.Show();
                    StopWorkout();
                    var (previewScale, previewPosition) = Animate(Preview, playing.Preview, pause.Preview, token);
                    var (overlayScale, overlayPosition) = Animate(cameraOverlayView, playing.Camera, pause.Camera, token);
                    await Task.WhenAll(previewScale, previewPosition, overlayScale, overlayPosition);
                    if (!token.IsCancellationRequested)
                    {
                        SetPositionAndSize(WorkoutState.Paused);
                    }
                    break;
                default:
                    Logger.Warn(UnhandledWorkoutStateMessage);
                    break;
            }
        }

        /// <summary>
        /// Activated shows the interface and restarts the inactivity timer through
        /// ShowUserInterface. Deactivated only clears the visibility flag.
        /// </summary>
        private void OnScreenInteractionStateChanged(object sender, ScreenInteractionState screenInteractionState)
        {
            switch (screenInteractionState)
            {
                case ScreenInteractionState.Activated:
                    ShowUserInterface();
                    break;
                case ScreenInteractionState.Deactivated:
                    HideUserInterface();
                    break;
                default:
                    Logger.Warn(UnhandledScreenInteractionStateMessage);
                    break;
            }
        }

        private void HideUserInterface()
        {
            if (this.BindingContext is ExercisingViewModel viewModel)
            {
                viewModel.IsUserInterfaceVisible = false;
            }
        }

        /// <summary>
        /// The timer starts even when the binding context is not an ExercisingViewModel.
        /// </summary>
        private void ShowUserInterface()
        {
            if (this.BindingContext is ExercisingViewModel viewModel)
            {
                viewModel.IsUserInterfaceVisible = true;
            }
            screenActivityService.StartTimer();
        }

        /// <summary>
        /// Takes absolute coordinates for all four stubs and then applies the layout for the
        /// current WorkoutState. Example: a playing camera stub 720 wide and a pause stub 360 wide
        /// give pause.Camera.Scale = 360 / 720 = 0.5.
        /// </summary>
        private void SetPositionAndSize()
        {
            playing.Camera = new Coordinates
            {
                Position = GetPosition(PlayingView.CameraStub),
                Size = PlayingView.CameraStub.Size,
                Scale = 1f
            };
            playing.Preview = new Coordinates
            {
                Position = GetPosition(PlayingView.PreviewStub),
                Size = PlayingView.PreviewStub.Size,
                Scale = 1f
            };

            pause.Camera = new Coordinates
            {
                Position = GetPosition(PauseView.CameraStub),
                Size = PauseView.CameraStub.Size,
                Scale = 1f
            };
            pause.Preview = new Coordinates
            {
                Position = GetPosition(PauseView.PreviewStub),
                Size = PauseView.PreviewStub.Size,
                Scale = 1f
            };

            // The Scale fields are assigned after the stubs are built, because each ratio needs
            // both the pause size and the playing size.
            pause.Camera.Scale = pause.Camera.Size.Width / playing.Camera.Size.Width;
            pause.Preview.Scale = pause.Preview.Size.Width / playing.Preview.Size.Width;

            SetPositionAndSize((WorkoutState)GetValue(WorkoutStateProperty));
        }

        /// <summary>
        /// Both views always keep their playing size, and the paused look comes only from scale.
        /// Example: playing preview 720x400 and paused preview 360x200 give ScaleX and ScaleY of
        /// 0.5 each.
        /// </summary>
        private void SetPositionAndSize(WorkoutState state)
        {
            cameraOverlayView.Size = playing.Camera.Size;
            Preview.Size = playing.Preview.Size;

            switch (state)
            {
                case WorkoutState.Paused:
                    cameraOverlayView.Position = pause.Camera.Position;
                    // A pivot of zero anchors scaling at the top-left corner, so the Position
                    // taken from a stub stays the view's visible corner.
                    cameraOverlayView.PivotPoint = new Position(default, default, default);
                    cameraOverlayView.ScaleX = pause.Camera.Size.Width / playing.Camera.Size.Width;
                    cameraOverlayView.ScaleY = pause.Camera.Size.Height / playing.Camera.Size.Height;
                    Preview.Position = pause.Preview.Position;
                    Preview.PivotPoint = new Position(default, default, default);
                    Preview.ScaleX = pause.Preview.Size.Width / playing.Preview.Size.Width;
                    Preview.ScaleY = pause.Preview.Size.Height / playing.Preview.Size.Height;
                    PlayingView.Hide();
                    PauseView.Show();
                    break;
                case WorkoutState.Loading:
                case WorkoutState.Playing:
                    cameraOverlayView.Position = playing.Camera.Position;
                    cameraOverlayView.PivotPoint = new Position(default, default, default);
                    cameraOverlayView.ScaleX = 1;
                    cameraOverlayView.ScaleY = 1;
                    Preview.Position = playing.Preview.Position;
                    Preview.PivotPoint = new Position(default, default, default);
                    Preview.ScaleX = 1;
                    Preview.ScaleY = 1;
                    PauseView.Hide();
                    PlayingView.Show();
                    break;
                // OnHold leaves the current layout untouched.
                case WorkoutState.OnHold:
                    break;
                default:
                    Logger.Warn(UnhandledWorkoutStateMessage);
                    break;
            }
        }

        /// <summary>
        /// Builds two 500 ms linear animations: one scales both axes to to.Scale, which is the
        /// width ratio, and one moves from the view's current position to to.Position. The from
        /// argument is not read, so a transition that was cut short starts from wherever the view
        /// is. SetPositionAndSize afterwards sets each axis from its own ratio.
        /// </summary>
        private static (Task ChangedScale, Task ChangedPosition) Animate(View view, Coordinates from, Coordinates to, CancellationToken token)
        {
            view.PivotPoint = new Position(default, default, default);
            float endScale = to.Scale;
            var changedScale = new Animation(TransitionTime);
            changedScale.AnimateTo(view, nameof(view.ScaleX), endScale, new AlphaFunction(AlphaFunction.BuiltinFunctions.Linear));
            changedScale.AnimateTo(view, nameof(view.ScaleY), endScale, new AlphaFunction(AlphaFunction.BuiltinFunctions.Linear));
            var positionFrames = new KeyFrames();
            positionFrames.Add(0, view.Position);
            positionFrames.Add(1, to.Position);
            var changeLocation = new Animation(TransitionTime);
            changeLocation.AnimateBetween(view, nameof(view.Position), positionFrames, Animation.Interpolation.Linear);
            // Both tasks are returned so that callers can await them together with the other
            // view's pair.
            return (changedScale.PlayAndDispose(token), changeLocation.PlayAndDispose(token));
        }

        /// <summary>
        /// Adds up Position values up the chain of View parents, turning a stub's local position
        /// into one relative to the top view. Example: a stub at (10, 20) inside a parent at (100,
        /// 50), whose own parent is not a View, gives (110, 70).
        /// </summary>
        private static Position GetPosition(View view)
        {
            var position = view.Position;

            if (view.GetParent() is View parent)
            {
                position += GetPosition(parent);
            }

            return position;
        }

        /// <summary>
        /// Subscribed on both PlayingView and PauseView, so each relayout of either one measures
        /// the stubs again and puts the views back in place.
        /// </summary>
        private void OnPlayingViewRelayout(object sender, EventArgs e)
        {
            SetPositionAndSize();
            PlayingView.PreviewStub.Relayout -= OnPlayingViewRelayout;
            isInitialized = true;
        }

        /// <summary>
        /// Moves the view model to Playing and starts the squat service, then unsubscribes so that
        /// one load completes only once.
        /// </summary>
        private void OnLoaded(object sender, EventArgs e)
        {
            if (this.BindingContext is ExercisingViewModel viewModel)
            {
                viewModel.State = WorkoutState.Playing;
            }
            LoadingView.Loaded -= OnLoaded;
            StartWorkout();
        }

        /// <summary>
        /// Does nothing when the binding context is not an ExercisingViewModel, and StopWorkout and
        /// DetectPreview follow the same rule.
        /// </summary>
        private void StartWorkout()
        {
            if (this.BindingContext is ExercisingViewModel viewModel)
            {
                viewModel.SquatService.StartWorkout();
            }
        }

        private void StopWorkout()
        {
            if (this.BindingContext is ExercisingViewModel viewModel)
            {
                viewModel.SquatService.StopWorkout();
            }
        }

        /// <summary>
        /// Runs for each camera preview frame while the handler is attached between OnAppearing and
        /// OnDisappearing.
        /// </summary>
        private void DetectPreview(object sender, PreviewEventArgs e)
        {
            if (this.BindingContext is ExercisingViewModel viewModel)
            {
                viewModel.SquatService.DetectExercise(e.Preview);
            }
        }

        /// <summary>
        /// A value type, so assigning to playing.Camera or pause.Preview.Scale changes the tuple
        /// field itself.
        /// </summary>
        private struct Coordinates
        {
            public Position Position;
            public Tizen.NUI.Size Size;
            public float Scale;
        }
    }

    /// <summary>
    /// XAML markup extension that turns four ushort values into an Extents.
    /// </summary>
    public class ExtentsInDpExtension : IMarkupExtension
    {
        public ushort Start { get; set; }
        public ushort End { get; set; }
        public ushort Top { get; set; }
        public ushort Bottom { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            // Each value goes through SpUtils.SpToPixels, in the order start, end, top, bottom
            // that the Extents constructor takes.
            return new Extents(
                SpUtils.SpToPixels(Start),
                SpUtils.SpToPixels(End),
                SpUtils.SpToPixels(Top),
                SpUtils.SpToPixels(Bottom));
        }
    }
}
#pragma warning restore 1591
