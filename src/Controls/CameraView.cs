/*
 * A NUI View that owns a front Tizen camera. Each camera Preview frame is raised again as this
 * view's Preview event, with the view as the sender. Starting, stopping and disposal go straight
 * to the camera.
 */
using System;
using Tizen.Multimedia;
using Tizen.NUI;
using Tizen.NUI.BaseComponents;

namespace Fitness.Controls
{
    /// <summary>
    /// Shows the front camera's preview and hands on each of its frames.
    /// </summary>
    public class CameraView : View
    {
        private readonly Camera camera = new Camera(CameraDevice.Front);

        public CameraView()
        {
            camera.Preview += (sender, e) => Preview?.Invoke(this, e);
        }

        public event EventHandler<PreviewEventArgs> Preview;

        public CameraState PreviewState => camera.State;

        public void StartPreview()
        {
            camera.StartPreview();
        }

        public void StopPreview()
        {
            camera.StopPreview();
        }

        protected override void Dispose(DisposeTypes type)
        {
            camera.Dispose();
            base.Dispose(type);
        }
    }
}
