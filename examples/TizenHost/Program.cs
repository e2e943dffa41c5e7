// Plays the NUI host and the workout page's caller: shows the page in a stand-in window with its view
// model, advances the clock, sets the states a caller would, presses a key and pushes camera frames of
// a drawn figure squatting, printing each state with where the preview and the overlay stand.
using System.Linq;
using Fitness.Controls;
using Fitness.Models;
using Fitness.Services;
using Fitness.ViewModels;
using Fitness.Views;
using Tizen.Multimedia;
using Tizen.NUI;
using Tizen.NUI.BaseComponents;
using Tizen.NUI.Binding;

var window = new Window();
var viewModel = new ExercisingViewModel(new SquatService());
var page = new ExercisingView { BindingContext = viewModel };
View Find(string name) => page.FindByName<View>(name);
string Place(View view) => $"{view.Position} x{view.ScaleX:0.##}";

void Print(string what)
{
    // Controls is looked up on every call because PlayingView shows or hides it through
    // ControlsVisible.
    var controls = Find("PlayingView").FindChildByName("Controls");
    System.Console.WriteLine($"{window.Time,6} ms  {what,-34} {viewModel.State,-7} preview {Place(Find("Preview")),-18} overlay {Place(Find("cameraOverlayView")),-18}"
        + $" video {page.FindByName<TrainerVideoView>("Preview").State,-7} session {(viewModel.SquatService.IsStarted ? "on" : "off"),-3}"
        + $" controls {(controls.Visibility ? "shown" : "hidden"),-6} camera {page.FindByName<CameraView>("cameraView").PreviewState} squats {viewModel.SquatCount}");
}

void Set(WorkoutState state, string what)
{
    viewModel.State = state;
    Print(what);
}

// Pushes 64x48 frames, one every 33 ms, of a dark figure 40 rows tall on a light wall sinking by up to
// depth rows and rising again, the given number of times.
void Squat(int times, int depth)
{
    // Each squat is seven frames of drops; with depth 16 they are 0, 5, 10, 16, 10, 5, 0, so one
    // squat takes 231 ms of clock.
    foreach (int drop in Enumerable.Repeat(new[] { 0, depth / 3, depth * 2 / 3, depth, depth * 2 / 3, depth / 3, 0 }, times).SelectMany(d => d))
    {
        var luma = Enumerable.Repeat((byte)200, 64 * 48).ToArray();
        // The figure spans rows 6+drop to 45. Standing, it is 39 rows tall from top 6, so
        // SquatService marks it down after a fall of 9.75 rows and counts it once it is back
        // within 3.9 rows. Depth 16 passes this, and depth 6 never reaches it.
        int top = 6 + drop;
        for (int y = top; y < 46; y++)
        {
            float share = (y - top) / (46f - top);
            // The top 15% of the rows are the head and the rows down to 55% are the wider torso.
            // Below that are the legs, whose middle columns 30 to 33 stay light, so those rows
            // still have six dark pixels, above the three SquatService needs.
            var (from, to) = share < 0.15f ? (29, 35) : share < 0.55f ? (26, 38) : (27, 37);
            for (int x = from; x < to; x++)
            {
                luma[y * 64 + x] = share >= 0.55f && x > 29 && x < 34 ? (byte)200 : (byte)30;
            }
        }

        Camera.PushPreviewFrame(new PreviewFrame(new Tizen.Multimedia.Size(64, 48), new DoublePlane(luma, new byte[64 * 24])));
        window.Advance(33);
    }
}

// At the default 240 dpi, 16 sp becomes 16 / 1.48125 * 240 / 160 = 16.2, printed as 16.
System.Console.WriteLine($"Window at {window.Dpi} dpi: DpUtils 148 -> {DpUtils.DpToPixels(148)} px, SpUtils 16 -> {SpUtils.SpToPixels(16)} px");
window.Add(page);
Set(WorkoutState.Playing, "caller sets Playing before layout");
Set(WorkoutState.Loading, "caller sets Loading back");
// Zero runs one frame without moving the clock, so the page is laid out before the next print.
window.Advance(0);
Print("laid out, loading");
window.Advance(LoadingView.LoadingTime);
Print("loaded");
Squat(3, 16);
Print("3 squats while Playing");
Squat(2, 6);
Print("2 half squats");
window.Advance((int)ScreenInteractionService.IdleTime);
Print("idle");
window.FeedKey(new Key { KeyPressedName = "Return" });
Print("key Return pressed");
Set(WorkoutState.Paused, "Paused");
window.Advance(250);
Print("pause animation half way");
window.Advance(250);
Print("pause animation done");
Squat(1, 16);
Print("1 squat while Paused");
Set(WorkoutState.Playing, "Playing (resume)");
window.Advance(500);
Print("resume animation done");
Set(WorkoutState.Paused, "Paused");
window.Advance(250);
Set(WorkoutState.Playing, "Playing mid-animation (cancels it)");
window.Advance(500);
Print("resume animation done");
Set(WorkoutState.Paused, "Paused");
window.Advance(250);
Set(WorkoutState.Playing, "Playing (resume)");
window.Advance(250);
Set(WorkoutState.Paused, "Paused mid-animation (cancels it)");
window.Advance(500);
Print("pause animation done");
Set(WorkoutState.Playing, "Playing (resume)");
window.Advance(500);
Print("resume animation done");
Set(WorkoutState.OnHold, "OnHold");
Squat(1, 16);
Print("1 squat while OnHold");
Set(WorkoutState.Playing, "Playing");
Squat(1, 16);
Print("1 squat while Playing");
Set(WorkoutState.OnHold, "OnHold");
Set(WorkoutState.Loading, "Loading");
window.Advance(LoadingView.LoadingTime);
Print("loaded");
Set(WorkoutState.Paused, "Paused");
window.Advance(500);
Set(WorkoutState.Loading, "Loading");
window.Advance(500);
Print("animated back, loading");
window.Advance(LoadingView.LoadingTime);
Print("loaded");
Set(WorkoutState.OnHold, "OnHold");
Set(WorkoutState.Loading, "Loading");
Set(WorkoutState.Paused, "Paused while Loading (unhandled)");
window.Remove(page);
Squat(1, 16);
Print("page removed, 1 squat pushed");
window.Add(page);
Print("page shown again");
