using System.Threading;
using System.Threading.Tasks;
using Tizen.NUI;

namespace Fitness.Controls
{
    public static class AnimationExtensions
    {
        /// <summary>
        /// Plays the animation and disposes of it when it finishes or when the token is cancelled. A
        /// cancellation stops the views where they are and completes the task without an exception. The
        /// caller carries on later through the main loop, not inside Finished or Cancel.
        /// </summary>
        public static async Task PlayAndDispose(this Animation animation, CancellationToken token)
        {
            var ended = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            animation.Finished += (sender, e) => ended.TrySetResult(true);
            animation.Play();
            using (token.Register(() =>
            {
                animation.Stop();
                ended.TrySetResult(false);
            }))
            {
                await ended.Task;
            }

            animation.Dispose();
        }
    }
}
