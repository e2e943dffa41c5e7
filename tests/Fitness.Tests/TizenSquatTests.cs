/*
 * Feeds synthetic camera frames to SquatService, either directly through DetectExercise or through
 * Camera.PushPreviewFrame so the page's camera passes them on, and checks which frame sequences
 * count as squats. Frame varies only the top row of a dark bar on a light wall, so a motion is
 * written as a list of tops. FrameCountingSquatService counts the frames that reach the service,
 * apart from the squat count.
 */
using System;
using Fitness.Controls;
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
    public class TizenSquatTests
    {
        /// <summary>
        /// Tops of the figure's frames in one squat: standing 23 rows tall, it falls by 8 rows, more than
        /// a quarter, and stands up again.
        /// </summary>
        private static readonly int[] Squat = { 4, 8, 12, 10, 6, 4 };

        [Fact]
        public void FramesFromThePagesCameraAreCountedOnce()
        {
            var window = new Window();
            var squats = new FrameCountingSquatService();
            var page = new ExercisingView { BindingContext = new ExercisingViewModel(squats) };
            window.Add(page);
            // Laying out and then waiting LoadingTime leaves the workout Playing, so pushed frames
            // are counted.
            window.Advance(0);
            window.Advance(LoadingView.LoadingTime);
            Push(Squat, Squat, Squat);
            // Three six-frame squats give 3 squats and 18 frames, with each frame reaching the
            // service once.
            Assert.Equal((3, 18), (squats.Count, squats.Frames));
            Assert.Equal("3", ((TextLabel)page.FindByName<View>("PlayingView").FindChildByName("SquatCount")).Text);

            window.Remove(page);
            Push(Squat);
            // While the page is off the window, its camera passes nothing on.
            Assert.Equal(18, squats.Frames);
            window.Add(page);
            Push(Squat);
            // Re-adding the page resumes delivery without doubling it: 6 more frames arrive, and
            // the fourth squat counts.
            Assert.Equal((4, 24), (squats.Count, squats.Frames));
        }

        [Fact]
        public void HalfSquatDoesNotCount()
        {
            var squats = new SquatService();
            squats.StartWorkout();
            // The figure falls only 4 rows, half the full squat's 8, so no squat is counted.
            Detect(squats, 4, 6, 8, 6, 4);
            Assert.Equal(0, squats.Count);
        }

        [Fact]
        public void FrameWithoutFigureCountsNothing()
        {
            var squats = new SquatService();
            squats.StartWorkout();
            Detect(squats, -1, -1);
            Assert.Equal(0, squats.Count);
        }

        [Fact]
        public void SquatsCountOnlyWhileStarted()
        {
            var squats = new SquatService();
            Detect(squats, Squat);
            squats.StartWorkout();
            Detect(squats, Squat);
            squats.StopWorkout();
            Detect(squats, Squat);
            // Only the squat between StartWorkout and StopWorkout counts.
            Assert.Equal(1, squats.Count);
        }

        /// <summary>
        /// A 40x30 NV12 frame of a light wall with a dark figure 8 pixels wide from row top to row 27;
        /// a negative top leaves the wall empty.
        /// </summary>
        private static PreviewFrame Frame(int top)
        {
            var luma = new byte[40 * 30];
            Array.Fill(luma, (byte)200);
            // A negative top fails the loop condition at once, so no rows are drawn.
            for (int y = top; top >= 0 && y < 28; y++)
            {
                // Each figure row darkens columns 16 to 23.
                Array.Fill(luma, (byte)20, y * 40 + 16, 8);
            }

            // The second plane is left zero at half the luma size, the NV12 chroma layout.
            return new PreviewFrame(new Tizen.Multimedia.Size(40, 30), new DoublePlane(luma, new byte[40 * 15]));
        }

        private static void Detect(SquatService squats, params int[] tops)
        {
            Array.ForEach(tops, top => squats.DetectExercise(Frame(top)));
        }

        private static void Push(params int[][] squats)
        {
            Array.ForEach(squats, tops => Array.ForEach(tops, top => Camera.PushPreviewFrame(Frame(top))));
        }

        private class FrameCountingSquatService : SquatService
        {
            public int Frames { get; private set; }

            public override void DetectExercise(PreviewFrame frame)
            {
                Frames++;
                base.DetectExercise(frame);
            }
        }
    }
}
