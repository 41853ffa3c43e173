namespace Evlatia.Charon.Client.Rtc.Internal.Video.Camera
{
    /// <summary>
    /// Publishes camera frames to LiveKit and raises FrameAvailable with the same bytes for
    /// self-view; size is fixed by the characteristics given at construction.
    /// </summary>
    internal sealed class CameraVideoSource : Evlatia.Charon.Client.Rtc.IVideoSource, System.IDisposable
    {
        private readonly LiveKit.Rtc.VideoSource _lkSource;
        private FlashCap.CaptureDevice? _captureDevice;
        public event System.Action<Evlatia.Charon.Client.Rtc.RtcVideoFrame>? FrameAvailable;
        public int Width { get; private set; }
        public int Height { get; private set; }

        public LiveKit.Rtc.LocalVideoTrack CreateTrack()
        {
            return this._lkSource.CreateTrack("camera");
        }

        public CameraVideoSource(FlashCap.CaptureDeviceDescriptor descriptor, FlashCap.VideoCharacteristics characteristics)
        {
            this.Width = characteristics.Width;
            this.Height = characteristics.Height;
            this._lkSource = new LiveKit.Rtc.VideoSource(characteristics.Width, characteristics.Height);
            // The device opens in the background, so the constructor returns before capture starts
            // and frames only flow once OpenAsync completes.
            _ = System.Threading.Tasks.Task.Run(() => this.OpenAsync(descriptor, characteristics));
        }

        private async System.Threading.Tasks.Task OpenAsync(FlashCap.CaptureDeviceDescriptor descriptor, FlashCap.VideoCharacteristics characteristics)
        {
            FlashCap.CaptureDevice device = await descriptor.OpenAsync(
                characteristics,
                FlashCap.TranscodeFormats.Auto,
                this.OnFrameArrived
            ).ConfigureAwait(false);
            // Stored before StartAsync so StopAsync and Dispose can reach the device as soon as it
            // exists.
            this._captureDevice = device;
            await device.StartAsync().ConfigureAwait(false);
        }

        // Frames arrive as 3 bytes per pixel with no alpha.
        private void OnFrameArrived(FlashCap.PixelBufferScope scope)
        {
            byte[] data = scope.Buffer.CopyImage();
            // Width and Height come from the requested characteristics, not from the delivered
            // buffer, so both consumers assume the buffer matches that size.
            int w = this.Width, h = this.Height;

            // RTC event subscribers — for self-view.
            RtcVideoFrame frame = new RtcVideoFrame(data, w, h, RtcVideoFormat.Rgb24);
            this.FrameAvailable?.Invoke(frame);

            // LiveKit subscribers — direct buffer upload.
            LiveKit.Rtc.VideoFrame lkFrame = new LiveKit.Rtc.VideoFrame(
                w, h,
                LiveKit.Proto.VideoBufferType.Rgb24,
                data,
                null
            );

            // LiveKit timestamps are in microseconds; wall-clock milliseconds times 1000 gives
            // that unit.
            this._lkSource.CaptureFrame(lkFrame,
                System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000,
                LiveKit.Proto.VideoRotation._0);
        }

        public async System.Threading.Tasks.ValueTask StopAsync()
        {
            // Null until the background open finishes; stopping before that is a no-op.
            if (this._captureDevice is not null)
                await this._captureDevice.StopAsync().ConfigureAwait(false);
        }

        public void Dispose()
        {
            this._captureDevice?.Dispose();
            this._lkSource.Dispose();
        }
    }
}
