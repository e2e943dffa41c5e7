/*
 * A NUI View that owns a Tizen.Multimedia Player. Setting Source gives the player a media URI and
 * starts preparing it. Play, Pause and Stop drive the player, and Pause and Stop act only when the
 * current state allows it.
 */
using Tizen.Multimedia;
using Tizen.NUI;
using Tizen.NUI.BaseComponents;

namespace Fitness.Controls
{
    /// <summary>
    /// Plays the trainer's video from Source.
    /// </summary>
    public class TrainerVideoView : View
    {
        private readonly Tizen.Multimedia.Player player = new Tizen.Multimedia.Player();
        private string source;

        public string Source
        {
            get => source;
            set
            {
                source = value;
                player.SetSource(new MediaUriSource(value));
                // The task from PrepareAsync is not awaited, so the setter returns while the
                // player may still be preparing; callers can check State.
                player.PrepareAsync();
            }
        }

        public PlayerState State => player.State;

        public void Play()
        {
            player.Start();
        }

        public void Pause()
        {
            if (player.State == PlayerState.Playing)
            {
                player.Pause();
            }
        }

        public void Stop()
        {
            if (player.State == PlayerState.Playing || player.State == PlayerState.Paused)
            {
                player.Stop();
            }
        }

        protected override void Dispose(DisposeTypes type)
        {
            player.Dispose();
            base.Dispose(type);
        }
    }
}
