using System;
using Tizen.Multimedia;

namespace Fitness.Services
{
    /// <summary>
    /// Counts squats from the camera's luma plane, where the figure is darker than the background. A
    /// squat is the figure's top edge falling by at least SquatDepth of its standing height and rising
    /// back to within StandingTolerance of it. Frames count only between StartWorkout and StopWorkout.
    /// </summary>
    public class SquatService
    {
        private const byte FigureLuma = 96;
        /// <summary>
        /// A row belongs to the figure when at least this many of its pixels are darker than FigureLuma.
        /// </summary>
        private const int MinFigurePixels = 3;
        private const float SquatDepth = 0.25f;
        private const float StandingTolerance = 0.1f;

        private int standingTop;
        private bool isDown;

        public event EventHandler CountChanged;

        public int Count { get; private set; }

        public bool IsStarted { get; private set; }

        /// <summary>
        /// The standing height is measured anew from the next frame, so a squat cut short by a stop
        /// does not count.
        /// </summary>
        public void StartWorkout()
        {
            IsStarted = true;
            isDown = false;
            standingTop = -1;
        }

        public void StopWorkout()
        {
            IsStarted = false;
        }

        public virtual void DetectExercise(PreviewFrame frame)
        {
            if (!IsStarted || !(frame.Plane is DoublePlane plane) || !FindFigure(plane.Y, frame.Resolution, out int top, out int bottom))
            {
                return;
            }

            // Standing tallest between squats sets the height that the next squat is measured by.
            if (standingTop < 0 || (!isDown && top < standingTop))
            {
                standingTop = top;
            }

            float height = bottom - standingTop;
            float fall = top - standingTop;
            if (!isDown && fall >= SquatDepth * height)
            {
                isDown = true;
            }
            else if (isDown && fall <= StandingTolerance * height)
            {
                isDown = false;
                Count++;
                CountChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private static bool FindFigure(byte[] luma, Size size, out int top, out int bottom)
        {
            top = bottom = -1;
            for (int row = 0; row < size.Height; row++)
            {
                int dark = 0;
                for (int x = row * size.Width; x < (row + 1) * size.Width; x++)
                {
                    dark += luma[x] < FigureLuma ? 1 : 0;
                }

                if (dark >= MinFigurePixels)
                {
                    top = top < 0 ? row : top;
                    bottom = row;
                }
            }

            return top >= 0;
        }
    }
}
