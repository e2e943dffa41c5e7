// Stands in for Tizen.Multimedia's Camera (states, preview frames with their luma plane, the Preview
// event) and Player (the trainer video's states). The camera is a device, so the host plays it:
// PushPreviewFrame hands a frame to every camera that is in preview.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Tizen.Multimedia
{
    public enum CameraDevice
    {
        Rear,
        Front
    }

    public enum CameraState
    {
        None,
        Created,
        Preview,
        Capturing,
        Captured
    }

    public enum PlayerState
    {
        Idle,
        Ready,
        Playing,
        Paused
    }

    public struct Size
    {
        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }
    }

    public interface IPreviewPlane
    {
    }

    /// <summary>
    /// An NV12 frame: the luma plane Y, one byte a pixel, then the half-size chroma plane UV.
    /// </summary>
    public class DoublePlane : IPreviewPlane
    {
        public DoublePlane(byte[] y, byte[] uv)
        {
            Y = y;
            UV = uv;
        }

        public byte[] Y { get; }
        public byte[] UV { get; }
    }

    public class PreviewFrame
    {
        public PreviewFrame(Size resolution, IPreviewPlane plane)
        {
            Resolution = resolution;
            Plane = plane;
        }

        public Size Resolution { get; }
        public IPreviewPlane Plane { get; }
    }

    public class PreviewEventArgs : EventArgs
    {
        public PreviewEventArgs(PreviewFrame preview)
        {
            Preview = preview;
        }

        public PreviewFrame Preview { get; }
    }

    public class Camera : IDisposable
    {
        private static readonly List<Camera> Previewing = new List<Camera>();

        /// <summary>
        /// The device argument is ignored in this stub, while the Tizen Camera opens the camera
        /// device it is given.
        /// </summary>
        public Camera(CameraDevice device)
        {
            State = CameraState.Created;
        }

        public event EventHandler<PreviewEventArgs> Preview;

        public CameraState State { get; private set; }

        public static void PushPreviewFrame(PreviewFrame frame)
        {
            foreach (var camera in Previewing.ToArray())
            {
                camera.Preview?.Invoke(camera, new PreviewEventArgs(frame));
            }
        }

        public void StartPreview()
        {
            Check(State == CameraState.Created || State == CameraState.Captured);
            State = CameraState.Preview;
            Previewing.Add(this);
        }

        public void StopPreview()
        {
            Check(State == CameraState.Preview);
            State = CameraState.Created;
            Previewing.Remove(this);
        }

        public void Dispose()
        {
            Previewing.Remove(this);
            State = CameraState.None;
        }

        internal static void Check(bool validState)
        {
            if (!validState)
            {
                throw new InvalidOperationException("Not in a valid state for this call.");
            }
        }
    }

    public abstract class MediaSource
    {
    }

    public class MediaUriSource : MediaSource
    {
        /// <summary>
        /// The uri is dropped in this stub, so a null uri is accepted, unlike Tizen's
        /// MediaUriSource, which keeps the uri and rejects null.
        /// </summary>
        public MediaUriSource(string uri)
        {
        }
    }

    public class Player : IDisposable
    {
        private MediaSource source;

        public PlayerState State { get; private set; }

        public void SetSource(MediaSource source)
        {
            Camera.Check(State == PlayerState.Idle);
            this.source = source;
        }

        /// <summary>
        /// The task here is already complete and the state moves to Ready without opening the
        /// source, whereas in Tizen the task finishes only once the media has been prepared.
        /// </summary>
        public Task PrepareAsync()
        {
            Camera.Check(State == PlayerState.Idle && source != null);
            State = PlayerState.Ready;
            return Task.CompletedTask;
        }

        public void Start()
        {
            Camera.Check(State != PlayerState.Idle);
            State = PlayerState.Playing;
        }

        public void Pause()
        {
            Camera.Check(State == PlayerState.Playing || State == PlayerState.Paused);
            State = PlayerState.Paused;
        }

        public void Stop()
        {
            Camera.Check(State == PlayerState.Playing || State == PlayerState.Paused);
            State = PlayerState.Ready;
        }

        public void Dispose() => State = PlayerState.Idle;
    }
}
