namespace Evlatia.Charon.Client.Rtc.Internal.Video.Camera
{
    /// <summary>
    /// Publishes camera frames to LiveKit and raises FrameAvailable with the same bytes for
    /// self-view; size is fixed by the characteristics given at construction.
    /// </summary>
    internal sealed class CameraVideoSource : IVideoSource, System.IDisposable
    {
        private readonly LiveKit.Rtc.VideoSource _lkSource;
        private FlashCap.CaptureDevice? _captureDevice;
        public event System.Action<RtcVideoFrame>? FrameAvailable;
        public int Width { get; private set; }
        public int Height { get; private set; }
        /// <summary>Completes once the device is open and started, or fails with what the open threw.</summary>
        public System.Threading.Tasks.Task Opening { get; }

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
            // and frames only flow once OpenAsync completes; Opening tells the caller how it went.
            this.Opening = System.Threading.Tasks.Task.Run(() => this.OpenAsync(descriptor, characteristics));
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

        // Frames arrive as a bitmap file: the pixels start at the offset in bytes 10-13, rows of
        // 3 bytes B, G, R per pixel padded to 4 bytes, the bottom row first unless the height in
        // bytes 22-25 is negative. They are turned into top-down R, G, B rows with no padding.
        private void OnFrameArrived(FlashCap.PixelBufferScope scope)
        {
            byte[] image = scope.Buffer.CopyImage();
            // Width and Height come from the requested characteristics, not from the delivered
            // buffer, so both consumers assume the buffer matches that size.
            int w = this.Width, h = this.Height;
            int offset = System.BitConverter.ToInt32(image, 10), stride = (w * 3 + 3) & ~3;
            bool bottomUp = System.BitConverter.ToInt32(image, 22) > 0;
            byte[] data = new byte[w * h * 3];
            for (int y = 0; y < h; y++)
            {
                int src = offset + (bottomUp ? h - 1 - y : y) * stride, dst = y * w * 3;
                for (int x = 0; x < w * 3; x += 3)
                {
                    data[dst + x] = image[src + x + 2];
                    data[dst + x + 1] = image[src + x + 1];
                    data[dst + x + 2] = image[src + x];
                }
            }

            // RTC event subscribers — for self-view.
            this.FrameAvailable?.Invoke(new RtcVideoFrame(data, w, h, RtcVideoFormat.Rgb24));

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
            // Waits for the background open, so a device that opens after this call is stopped too.
            await this.Opening.ConfigureAwait(false);
            if (this._captureDevice is not null)
                await this._captureDevice.StopAsync().ConfigureAwait(false);
        }

        public void Dispose()
        {
            // The open may still be running; the device it opens is disposed here, not left capturing.
            try { this.Opening.Wait(); } catch (System.AggregateException) { }
            this._captureDevice?.Dispose();
            this._lkSource.Dispose();
        }
    }
}
