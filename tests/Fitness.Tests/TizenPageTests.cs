/*
 * Drives an ExercisingView bound to an ExercisingViewModel inside a Window whose clock the tests
 * advance by hand, and checks what each workout state change does to the squat session, the
 * trainer video, the slot layout and the idle controls. Show must run first, because it replaces
 * the shared window, view model and page fields that AssertInSlotsOf and Video read. The 500 and
 * 250 steps stand for the full and the half pause animation. The last test checks DpUtils rounding
 * without a page.
 */
using System;
using System.IO;
using Fitness.Controls;
using Fitness.Models;
using Fitness.Services;
using Fitness.ViewModels;
using Fitness.Views;
using Tizen.Multimedia;
using Tizen.NUI;
using Tizen.NUI.BaseComponents;
using Tizen.NUI.Binding;
using Xunit;

namespace Fitness.Tests
{
    public class TizenPageTests
    {
        private Window window;
        private ExercisingViewModel viewModel;
        private ExercisingView page;

        /// <summary>
        /// Looked up on each read, so it follows the page Show last built.
        /// </summary>
        private TrainerVideoView Video => page.FindByName<TrainerVideoView>("Preview");

        [Fact]
        public void LoadPlayPauseResume()
        {
            // One zero run lays the page out but leaves it Loading until LoadingTime passes.
            Show(0);
            Assert.Equal(WorkoutState.Loading, viewModel.State);
            window.Advance(LoadingView.LoadingTime);
            Assert.Equal((WorkoutState.Playing, true, PlayerState.Playing, true),
                (viewModel.State, viewModel.SquatService.IsStarted, Video.State, viewModel.IsUserInterfaceVisible));
            AssertInSlotsOf("PlayingView", 1);

            viewModel.State = WorkoutState.Paused;
            // Pausing stops the session and the video at once; only the move into the PauseView
            // slots at half scale takes the 500 steps.
            Assert.Equal((false, PlayerState.Paused), (viewModel.SquatService.IsStarted, Video.State));
            window.Advance(500);
            AssertInSlotsOf("PauseView", 0.5f);
            Assert.False(page.FindByName<View>("PlayingView").Visibility);

            viewModel.State = WorkoutState.Playing;
            // Resuming is the reverse: the session stays stopped until the animation back
            // finishes.
            Assert.False(viewModel.SquatService.IsStarted);
            window.Advance(500);
            AssertInSlotsOf("PlayingView", 1);
            Assert.Equal((true, PlayerState.Playing), (viewModel.SquatService.IsStarted, Video.State));
        }

        [Fact]
        public void ResumeDuringPauseAnimationCancelsIt()
        {
            Show(0, LoadingView.LoadingTime);
            viewModel.State = WorkoutState.Paused;
            window.Advance(250);
            // This is midway through the pause animation, and the X is kept to show that resuming
            // does not make the preview jump.
            float halfway = page.FindByName<View>("Preview").Position.X;
            viewModel.State = WorkoutState.Playing;
            window.Advance(0);
            Assert.Equal(halfway, page.FindByName<View>("Preview").Position.X);
            window.Advance(500);
            AssertInSlotsOf("PlayingView", 1);
            Assert.True(viewModel.SquatService.IsStarted);
        }

        [Fact]
        public void PauseDuringResumeAnimationKeepsSessionAndVideoStopped()
        {
            Show(0, LoadingView.LoadingTime);
            viewModel.State = WorkoutState.Paused;
            window.Advance(500);
            viewModel.State = WorkoutState.Playing;
            window.Advance(250);
            // Pausing again mid-resume keeps the session and video stopped, both at once and after
            // the animation ends.
            viewModel.State = WorkoutState.Paused;
            window.Advance(0);
            Assert.Equal((false, PlayerState.Paused), (viewModel.SquatService.IsStarted, Video.State));
            window.Advance(500);
            AssertInSlotsOf("PauseView", 0.5f);
            Assert.Equal((false, PlayerState.Paused), (viewModel.SquatService.IsStarted, Video.State));
        }

        [Fact]
        public void StateChangeBeforeFirstLayoutIsIgnored()
        {
            // With no times the page is never laid out, so the Playing state below changes
            // nothing.
            Show();
            viewModel.State = WorkoutState.Playing;
            Assert.Equal((false, PlayerState.Ready, false), (viewModel.SquatService.IsStarted, Video.State, viewModel.IsUserInterfaceVisible));
        }

        [Fact]
        public void UnhandledTransitionOnlyLogs()
        {
            // The model is still Loading, so setting Paused below is a transition the page does
            // not handle.
            Show(0);
            var console = System.Console.Out;
            var log = new StringWriter();
            // The original writer is restored in finally so a throwing setter cannot leave later
            // output in this StringWriter.
            System.Console.SetOut(log);
            try
            {
                viewModel.State = WorkoutState.Paused;
            }
            finally
            {
                System.Console.SetOut(console);
            }

            Assert.Contains("Unhandled workout state.", log.ToString());
            AssertInSlotsOf("PlayingView", 1);
            Assert.Equal((false, PlayerState.Ready, false), (viewModel.SquatService.IsStarted, Video.State, page.FindByName<View>("PauseView").Visibility));
        }

        [Fact]
        public void IdleTimeHidesControlsAndInputShowsThem()
        {
            Show(0, LoadingView.LoadingTime);
            var controls = page.FindByName<View>("PlayingView").FindChildByName("Controls");
            // One frame short of IdleTime the controls show; one frame later they hide.
            window.Advance((int)ScreenInteractionService.IdleTime - Window.FrameTime);
            Assert.True(controls.Visibility);
            window.Advance(Window.FrameTime);
            Assert.False(controls.Visibility);

            // A key press shows them and restarts the idle count.
            window.FeedKey(new Key());
            Assert.True(controls.Visibility);
            window.Advance((int)ScreenInteractionService.IdleTime);
            Assert.False(controls.Visibility);

            window.FeedTouch();
            // While paused, the controls stay visible past IdleTime.
            viewModel.State = WorkoutState.Paused;
            window.Advance((int)ScreenInteractionService.IdleTime);
            Assert.True(controls.Visibility);
        }

        [Fact]
        public void DpUtilsRoundHalvesAwayFromZero()
        {
            // At 240 dpi one dp is 1.5 px, so 148 becomes 148 / 1.48125 * 1.5 = 149.87.
            var window = new Window();
            // The int overload rounds 149.87 to 150, while the float overload keeps the fraction.
            Assert.Equal(150, DpUtils.DpToPixels(148));
            Assert.Equal(149.873f, DpUtils.DpToPixels(148f), 3);
            var size = DpUtils.DpToPixels(new Size2D(148, 79));
            // 79 gives 79 / 1.48125 * 1.5 = 80.0, so only the 148 side rounds.
            Assert.Equal((150, 80), (size.Width, size.Height));

            // At 118.5 dpi every input gives half of itself.
            window.Dpi = 118.5f;
            // -5 halves to -2.5, which rounds away from zero to -3 rather than to the even -2.
            Assert.Equal(-3, DpUtils.DpToPixels(-5));
            var extents = DpUtils.DpToPixels(new Extents(5, 148, 2, 0));
            Assert.Equal((3, 74, 1, 0), (extents.Start, extents.End, extents.Top, extents.Bottom));
            var margin = (Extents)new ExtentsInDpExtension { Start = 5, Bottom = 6 }.ProvideValue(null);
            // The markup extension follows the same rule: Start 5 and Bottom 6 both become 3, and
            // the unset End and Top stay 0.
            Assert.Equal((3, 0, 0, 3), (margin.Start, margin.End, margin.Top, margin.Bottom));
        }

        /// <summary>
        /// Shows the page with its view model in a new window, then runs the clock for each given time;
        /// the first run lays the page out.
        /// </summary>
        private void Show(params int[] times)
        {
            window = new Window();
            viewModel = new ExercisingViewModel(new SquatService());
            page = new ExercisingView { BindingContext = viewModel };
            window.Add(page);
            Array.ForEach(times, window.Advance);
        }

        /// <summary>
        /// Preview must sit exactly on PreviewStub and cameraOverlayView on CameraStub of the named
        /// slots view, with both scales equal to scale.
        /// </summary>
        private void AssertInSlotsOf(string slotsView, float scale)
        {
            var slots = page.FindByName<WorkoutSlotsView>(slotsView);
            foreach (var (view, stub) in new[] { ("Preview", slots.PreviewStub), ("cameraOverlayView", slots.CameraStub) })
            {
                var placed = page.FindByName<View>(view);
                Assert.Equal((stub.Position.X, stub.Position.Y, scale, scale), (placed.Position.X, placed.Position.Y, placed.ScaleX, placed.ScaleY));
            }
        }
    }
}
