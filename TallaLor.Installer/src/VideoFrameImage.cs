/*
 * Plays a local video file as a looping sequence of frames inside a WPF Image element. A
 * background thread decodes frames to 32-bit pixels through Media Foundation and waits until each
 * frame is due. It then swaps the frame into a shared pending buffer under a lock. On the UI
 * thread, a 15 ms dispatcher timer copies the pending buffer into a WriteableBitmap and raises
 * opened, ended and failed events. Play creates the worker once, Pause stops both sides, and Close
 * cancels the worker. Whichever of Close and the worker finishes last disposes the cancellation
 * source, and a static semaphore lets only one instance decode at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TallaLor.Installer
{
    internal sealed class VideoFrameImage : Image
    {
        /// <summary>
        /// Guards the pending frame, the counters, failure, frame size, duration, and the
        /// closed/workerFinished pair that decides who disposes the cancellation source.
        /// </summary>
        private readonly object frameLock = new object();
        private readonly DispatcherTimer presentationTimer;
        private readonly System.Threading.CancellationTokenSource cancellation =
            new System.Threading.CancellationTokenSource();
        /// <summary>
        /// Created once by the first Play and never replaced, so a worker that has stopped after a
        /// failure is not restarted by later Play calls.
        /// </summary>
        private Thread worker;
        /// <summary>
        /// Written on the UI thread and polled by the worker without the lock, hence volatile.
        /// </summary>
        private volatile bool paused;
        /// <summary>
        /// Newest decoded frame, in rows of frameWidth * 4 bytes with no padding; the worker trades
        /// it for its spare buffer, so two arrays circulate between the threads.
        /// </summary>
        private byte[] pendingPixels;
        /// <summary>
        /// True while pendingPixels holds a frame that Present has not yet uploaded.
        /// </summary>
        private bool pending;
        private bool closed;
        private bool opened;
        private bool workerFinished;
        private int frameWidth;
        private int frameHeight;
        /// <summary>
        /// Loop count attached to the pending frame; Present compares it with reportedLoops to
        /// decide how many MediaEnded events to raise.
        /// </summary>
        private int pendingLoops;
        private int reportedLoops;
        private long pendingTime;
        private long decodedFrames;
        private long presentedFrames;
        private long replacedFrames;
        private long uploadDeferred;
        private double uploadMilliseconds;
        private double maximumUploadMilliseconds;
        private long durationTicks;
        private string failure;
        private WriteableBitmap bitmap;
        /// <summary>
        /// Counts decoding threads across all instances and is read only for diagnostics.
        /// </summary>
        private static int activeWorkers;
        /// <summary>
        /// Shared by every instance with one permit, so a second video waits in Decode until the
        /// first worker exits.
        /// </summary>
        private static readonly SemaphoreSlim decoderGate = new SemaphoreSlim(1, 1);

        public Uri VideoSource { get; private set; }
        public TimeSpan Position { get; private set; }

        public Duration NaturalDuration
        {
            get
            {
                // durationTicks stays 0 until the worker has opened the file, so callers see
                // Duration.Automatic before that.
                lock (this.frameLock)
                    return this.durationTicks > 0
                        ? new Duration(TimeSpan.FromTicks(this.durationTicks))
                        : Duration.Automatic;
            }
        }

        public int NaturalVideoWidth
        {
            // The bitmap is built by the first Present that uploads a frame, so width and height
            // read 0 until the first frame is shown.
            get { return this.bitmap == null ? 0 : this.bitmap.PixelWidth; }
        }

        public int NaturalVideoHeight
        {
            get { return this.bitmap == null ? 0 : this.bitmap.PixelHeight; }
        }

        public event EventHandler MediaOpened;
        public event EventHandler MediaEnded;
        public event EventHandler MediaFailed;

        public VideoFrameImage(Uri source)
        {
            // Accepts only an absolute file URI that is not a UNC path and names an existing file;
            // anything else fails before any timer or thread exists.
            if (source == null || !source.IsAbsoluteUri || !source.IsFile ||
                source.IsUnc || !File.Exists(source.LocalPath))
                throw new ArgumentException("Video frames require a verified local file.");
            this.VideoSource = source;
            // UniformToFill fills the element and crops the overflow instead of letterboxing.
            this.Stretch = Stretch.UniformToFill;
            this.IsHitTestVisible = false;
            // The timer is bound to this element's dispatcher at Input priority, so Present always
            // runs on the UI thread.
            this.presentationTimer = new DispatcherTimer(
                DispatcherPriority.Input, this.Dispatcher);
            this.presentationTimer.Interval = TimeSpan.FromMilliseconds(15);
            this.presentationTimer.Tick += Present;
        }

        public void Play()
        {
            // Play, Pause and Close must be called on the element's dispatcher thread, because
            // they start and stop the dispatcher timer.
            this.Dispatcher.VerifyAccess();
            if (this.closed)
                return;
            this.paused = false;
            if (this.worker == null)
            {
                string path = this.VideoSource.LocalPath;
                // The path is read into a local before the thread starts, so the worker does not
                // depend on VideoSource, which Close sets to null.
                this.worker = new Thread(() => Decode(path));
                this.worker.IsBackground = true;
                this.worker.Name = "TallaLor wallpaper frames";
                this.worker.SetApartmentState(ApartmentState.MTA);
                this.worker.Start();
            }
            this.presentationTimer.Start();
        }

        public void Pause()
        {
            this.Dispatcher.VerifyAccess();
            // The worker sees the flag at the top of its loop and stops its real-time clock, so
            // timing resumes where it left off instead of rushing to catch up.
            this.paused = true;
            this.presentationTimer.Stop();
        }

        public void Close()
        {
            this.Dispatcher.VerifyAccess();
            if (this.closed)
                return;
            lock (this.frameLock)
            {
                this.closed = true;
                this.cancellation.Cancel();
                // If no worker exists or it has already finished, nobody else will touch the token
                // source, so it is disposed here; otherwise the worker's finally block disposes it
                // after seeing closed.
                if (this.worker == null || this.workerFinished)
                    this.cancellation.Dispose();
            }
            this.presentationTimer.Stop();
            this.presentationTimer.Tick -= Present;
            if (this.worker != null)
                this.worker.Join(250);
            lock (this.frameLock)
            {
                this.pending = false;
                this.pendingPixels = null;
            }
            this.Source = null;
            this.bitmap = null;
            this.VideoSource = null;
            this.MediaOpened = null;
            this.MediaEnded = null;
            this.MediaFailed = null;
        }

        private void Decode(string path)
        {
            Interlocked.Increment(ref activeWorkers);
            bool permit = false;
            try
            {
                // If Close cancels while this thread waits for the gate, Wait throws, permit stays
                // false and the catch ignores the exception because cancellation was requested.
                decoderGate.Wait(this.cancellation.Token);
                permit = true;
                if (this.cancellation.IsCancellationRequested)
                    return;
                using (FrameReader reader = new FrameReader(path))
                {
                    // One frame of width * height * 4 bytes; checked makes an overflowing size
                    // throw instead of allocating a short buffer.
                    byte[] spare = new byte[checked(reader.Width * reader.Height * 4)];
                    lock (this.frameLock)
                    {
                        this.frameWidth = reader.Width;
                        this.frameHeight = reader.Height;
                        this.durationTicks = reader.DurationTicks;
                    }
                    Stopwatch realTime = Stopwatch.StartNew();
                    long firstTimestamp = -1;
                    long lastPosition = -1;
                    int loop = 0;
                    int missing = 0;
                    int producedInLoop = 0;
                    while (!this.cancellation.IsCancellationRequested)
                    {
                        // While paused, the worker polls every 25 ms on the cancellation handle,
                        // so Close still ends the wait at once.
                        if (this.paused)
                        {
                            realTime.Stop();
                            while (this.paused && !this.cancellation.IsCancellationRequested)
                                this.cancellation.Token.WaitHandle.WaitOne(25);
                            realTime.Start();
                            if (this.cancellation.IsCancellationRequested)
                                break;
                        }

                        long timestamp;
                        bool end;
                        bool produced = reader.Read(spare, out timestamp, out end);
                        if (this.cancellation.IsCancellationRequested)
                            break;
                        if (produced)
                        {
                            missing = 0;
                            // Within one loop, timestamps must be nonnegative and never decrease;
                            // a backward step ends playback with a failure.
                            if (timestamp < 0 || timestamp < lastPosition)
                                throw new InvalidDataException("Invalid video timestamp order.");
                            // The first frame of each loop fixes the time origin and restarts the
                            // stopwatch, so that frame is handed over without waiting.
                            if (firstTimestamp < 0)
                            {
                                firstTimestamp = timestamp;
                                realTime.Restart();
                            }
                            // This is the number of milliseconds until the frame is due, counted
                            // from the first frame of the current loop. Example: a timestamp
                            // 2,000,000 ticks after firstTimestamp is due at 200 ms; with 150 ms
                            // elapsed the worker sleeps 50 ms. A negative wait means the frame is
                            // late and is handed over at once.
                            double wait = (timestamp - firstTimestamp) / 10000.0
                                - realTime.Elapsed.TotalMilliseconds;
                            // A frame due more than 5 s ahead is treated as corrupt data, not
                            // waited for.
                            if (wait > 5000)
                                throw new InvalidDataException(
                                    "Video frame gap exceeds playback limits.");
                            // WaitOne on the token's handle returns true when Close cancels during
                            // the sleep, which ends the loop without publishing the frame.
                            if (wait > 0 && this.cancellation.Token.WaitHandle.WaitOne(
                                (int)Math.Ceiling(wait)))
                                break;
                            // The swap happens under frameLock, so Present never copies from an
                            // array the worker is writing into.
                            lock (this.frameLock)
                            {
                                if (this.cancellation.IsCancellationRequested)
                                    break;
                                byte[] completed = this.pendingPixels;
                                // The previous frame was never uploaded, so it is counted as
                                // replaced and silently dropped.
                                if (this.pending)
                                    this.replacedFrames++;
                                this.pendingPixels = spare;
                                this.pendingTime = timestamp;
                                this.pendingLoops = loop;
                                this.pending = true;
                                this.decodedFrames++;
                                // Only the first swap allocates; afterwards the buffer taken back
                                // from pendingPixels becomes the next decode target.
                                if (completed == null)
                                    completed = new byte[spare.Length];
                                spare = completed;
                            }
                            lastPosition = timestamp;
                            producedInLoop++;
                        }
                        else if (!end && ++missing > 120)
                        {
                            // Reached after more than 120 reads in a row that returned no sample
                            // and no end flag; any decoded frame resets the count.
                            throw new InvalidDataException(
                                "Video produced no usable frames.");
                        }

                        if (end)
                        {
                            // A loop that reaches the end without one frame would rewind forever,
                            // so it fails instead.
                            if (producedInLoop == 0)
                                throw new InvalidDataException("Video contains no frames.");
                            // The loop lasts until the longer of the reported duration and the
                            // last frame plus one frame period. Example: duration 50,000,000
                            // ticks, first timestamp 0, and 4,900 ms elapsed give a 100 ms wait
                            // before rewinding.
                            long duration = reader.DurationTicks > lastPosition
                                ? reader.DurationTicks : lastPosition + reader.FrameTicks;
                            double wait = (duration - firstTimestamp) / 10000.0
                                - realTime.Elapsed.TotalMilliseconds;
                            if (wait > 5000)
                                throw new InvalidDataException("Invalid video duration.");
                            if (wait > 0 && this.cancellation.Token.WaitHandle.WaitOne(
                                (int)Math.Ceiling(wait)))
                                break;
                            // Rewinding before loop++ means frames of the new loop carry the new
                            // loop number into pendingLoops.
                            reader.Rewind();
                            loop++;
                            producedInLoop = 0;
                            // Resetting firstTimestamp makes the next loop's first frame restart the
                            // real-time clock. Timestamps are therefore ordered and timed only
                            // within one loop.
                            firstTimestamp = lastPosition = -1;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Exceptions caused by cancellation are dropped; any other exception is stored as
                // its type name and HResult in hex, which Present turns into MediaFailed.
                if (!this.cancellation.IsCancellationRequested)
                {
                    lock (this.frameLock)
                        this.failure = exception.GetType().Name + ":" + exception.HResult.ToString("X8");
                }
            }
            finally
            {
                // The permit is released only if Wait succeeded, so a cancelled wait never
                // over-releases the shared gate.
                if (permit)
                    decoderGate.Release();
                lock (this.frameLock)
                {
                    // Setting workerFinished and checking closed under the same lock Close uses
                    // means exactly one of the two sides disposes the token source.
                    this.workerFinished = true;
                    if (this.closed)
                        this.cancellation.Dispose();
                }
                Interlocked.Decrement(ref activeWorkers);
            }
        }

        private void Present(object sender, EventArgs args)
        {
            // Guards against a tick already queued when Close stopped the timer.
            if (this.closed)
                return;

            bool opened = false;
            bool failed = false;
            int loopsToPublish = 0;
            lock (this.frameLock)
            {
                try
                {
                    failed = this.failure != null;
                    if (!failed && this.pending)
                    {
                        // The bitmap is created from the size the worker published, in Bgr32 at 96
                        // dpi, which matches the 4-byte rows the decoder produces.
                        if (this.bitmap == null)
                            this.bitmap = new WriteableBitmap(
                                this.frameWidth, this.frameHeight, 96, 96,
                                PixelFormats.Bgr32, null);
                        Stopwatch uploadClock = Stopwatch.StartNew();
                        // A zero timeout keeps the UI thread from blocking; if the bitmap is busy
                        // the frame stays pending and the next tick, about 15 ms later, tries
                        // again.
                        if (!this.bitmap.TryLock(new Duration(TimeSpan.Zero)))
                        {
                            this.uploadDeferred++;
                            return;
                        }
                        try
                        {
                            int rowLength = checked(this.frameWidth * 4);
                            // When the back buffer has no row padding, one copy moves the whole
                            // frame; otherwise each row of frameWidth * 4 bytes goes to its padded
                            // offset.
                            if (this.bitmap.BackBufferStride == rowLength)
                            {
                                Marshal.Copy(this.pendingPixels, 0,
                                    this.bitmap.BackBuffer, this.pendingPixels.Length);
                            }
                            else
                            {
                                for (int y = 0; y < this.frameHeight; y++)
                                    Marshal.Copy(this.pendingPixels,
                                        y * rowLength,
                                        IntPtr.Add(this.bitmap.BackBuffer,
                                            y * this.bitmap.BackBufferStride),
                                        rowLength);
                            }
                            // Marks the whole frame dirty so WPF re-renders the entire bitmap
                            // after Unlock.
                            this.bitmap.AddDirtyRect(new Int32Rect(
                                0, 0, this.frameWidth, this.frameHeight));
                        }
                        finally
                        {
                            this.bitmap.Unlock();
                        }
                        this.uploadMilliseconds = uploadClock.Elapsed.TotalMilliseconds;
                        this.maximumUploadMilliseconds = Math.Max(
                            this.maximumUploadMilliseconds, this.uploadMilliseconds);
                        // Source is assigned only once; later frames are written into the same
                        // bitmap, so the Image keeps showing it without reassignment.
                        if (this.Source == null)
                            this.Source = this.bitmap;
                        this.Position = TimeSpan.FromTicks(this.pendingTime);
                        // Example: if the worker wrapped twice since the last upload, pendingLoops
                        // is 2 and reportedLoops 0, so two MediaEnded events are raised for this
                        // one frame.
                        loopsToPublish = this.pendingLoops - this.reportedLoops;
                        this.reportedLoops = this.pendingLoops;
                        this.pending = false;
                        this.presentedFrames++;
                        // MediaOpened fires after the first frame is actually on screen, not when
                        // the file is opened.
                        if (!this.opened)
                        {
                            this.opened = true;
                            opened = true;
                        }
                    }
                }
                catch (Exception exception)
                {
                    this.failure = exception.GetType().Name + ":" + exception.HResult.ToString("X8");
                    failed = true;
                }
            }

            // Events are raised after the lock is released, so handlers may call back into this
            // object. On failure the timer stops and the worker is cancelled, so MediaFailed is
            // raised once per failure.
            if (failed)
            {
                this.presentationTimer.Stop();
                this.cancellation.Cancel();
                EventHandler failedDelegate = this.MediaFailed;
                if (failedDelegate != null)
                    failedDelegate(this, EventArgs.Empty);
                return;
            }
            if (opened && this.MediaOpened != null)
                this.MediaOpened(this, EventArgs.Empty);
            // closed is rechecked before each event because a MediaEnded handler may call Close,
            // which also clears the handlers.
            while (!this.closed && loopsToPublish-- > 0)
            {
                EventHandler ended = this.MediaEnded;
                if (ended != null)
                    ended(this, EventArgs.Empty);
            }
        }

        internal object DiagnosticSnapshot()
        {
            // Taken under frameLock so the counters and buffer state come from one consistent
            // moment; CompareExchange with equal values is used only as an atomic read of the
            // shared worker count.
            lock (this.frameLock)
                return new
                {
                    decoderKind = "media-foundation-cpu-bgr32",
                    decodedFrames = this.decodedFrames,
                    presentedFrames = this.presentedFrames,
                    replacedFrames = this.replacedFrames,
                    pending = this.pending,
                    pendingLoop = this.reportedLoops,
                    uploadDeferred = this.uploadDeferred,
                    lastUploadMs = Math.Round(this.uploadMilliseconds, 3),
                    maximumUploadMs = Math.Round(this.maximumUploadMilliseconds, 3),
                    pendingPixelBytes = this.pendingPixels == null
                        ? 0 : this.pendingPixels.Length,
                    activeDecoders = Interlocked.CompareExchange(ref activeWorkers, 0, 0),
                    decoderAlive = this.worker != null && this.worker.IsAlive,
                    closed = this.closed,
                    failure = this.failure,
                    bitmapFormat = this.bitmap == null
                        ? "pending" : this.bitmap.Format.ToString()
                };
        }

        /// <summary>
        /// Wraps a Media Foundation source reader through raw COM function tables. It selects only
        /// the first video stream and asks for RGB32 output, then copies each sample into a tightly
        /// packed managed buffer of Width * Height * 4 bytes.
        /// </summary>
        private sealed class FrameReader : IDisposable
        {
            private const uint FirstVideo = unchecked((uint)-4);
            private const uint AllStreams = unchecked((uint)-2);
            private const uint MediaSource = unchecked((uint)-1);
            private static readonly Guid Video =
                new Guid("73646976-0000-0010-8000-00AA00389B71");
            private static readonly Guid Rgb32 =
                new Guid("00000016-0000-0010-8000-00AA00389B71");
            private static readonly Guid MajorType =
                new Guid("48EBA18E-F8C9-4687-BF11-0A74C9F96A8F");
            private static readonly Guid Subtype =
                new Guid("F7E34C9A-42E8-4714-B74B-CB29D72C35E5");
            private static readonly Guid FrameSize =
                new Guid("1652C33D-D6B2-4012-B834-72030849A37D");
            private static readonly Guid FrameRate =
                new Guid("C459A2E8-3D2C-4E44-B132-FEE5156C7BB0");
            private static readonly Guid DefaultStride =
                new Guid("644B4E48-1E02-4516-B0EB-C01CA9D49AC6");
            private static readonly Guid DurationKey =
                new Guid("6C990D33-BB8E-477A-8598-0D5D96FCD88A");
            private static readonly Guid Buffer2D =
                new Guid("7DC9D5F9-9ED9-44EC-9BBF-0600BB589FBB");
            /// <summary>
            /// COM pointer to the source reader; it stays zero if creation fails, and Method then
            /// throws instead of reading a null table.
            /// </summary>
            private IntPtr reader;
            private bool comStarted;
            private bool mfStarted;
            private int stride;
            /// <summary>
            /// Size of the decoder's buffers, which may exceed Width and Height by alignment
            /// padding; only the Width by Height region is copied out.
            /// </summary>
            private int bufferWidth;
            private int bufferHeight;
            /// <summary>
            /// Set after the first delivered frame; from then on, any change to the buffer size is
            /// rejected.
            /// </summary>
            private bool frameRead;
            /// <summary>
            /// Cached once at construction because Read calls it for every frame.
            /// </summary>
            private ReadSample readSample;

            public int Width { get; private set; }
            public int Height { get; private set; }
            public long DurationTicks { get; private set; }
            public long FrameTicks { get; private set; }

            public FrameReader(string path)
            {
                IntPtr attributes = IntPtr.Zero;
                IntPtr type = IntPtr.Zero;
                try
                {
                    // The flags record each startup step that succeeded, so Dispose undoes only
                    // what actually started when construction fails partway.
                    Check(CoInitializeEx(IntPtr.Zero, 0));
                    this.comStarted = true;
                    Check(MFStartup(0x00020070, 0));
                    this.mfStarted = true;
                    Check(MFCreateAttributes(out attributes, 3));
                    // Three integer attributes are set on the reader's configuration before it is
                    // created; the key of the third depends on whether the OS reports version 6.1.
                    SetUInt(attributes, new Guid(
                        "a634a91c-822b-41b9-a494-4de4643612b0"), 0);
                    SetUInt(attributes, new Guid(
                        "aa456cfd-3943-4a1e-a77d-1838c0ea2e35"), 1);
                    System.Version windows = Environment.OSVersion.Version;
                    string converterSetting = windows.Major == 6 && windows.Minor == 1
                        ? "fb394f3d-ccf1-42ee-bbb3-f9b845d5681d"
                        : "0f81da2c-b537-4672-a8b2-a681b17307a3";
                    SetUInt(attributes, new Guid(converterSetting), 1);
                    Check(MFCreateSourceReaderFromURL(path, attributes, out this.reader));
                    var setSelection = Method<SetStreamSelection>(this.reader, 4);
                    // First every stream is deselected, then the first video stream is selected,
                    // so the reader decodes no audio or other streams.
                    Check(setSelection(this.reader, AllStreams, 0));
                    Check(setSelection(this.reader, FirstVideo, 1));
                    Check(MFCreateMediaType(out type));
                    SetGuid(type, MajorType, Video);
                    SetGuid(type, Subtype, Rgb32);
                    // Requests RGB32 output; ReadFormat then reads back what the reader actually
                    // chose and rejects anything else.
                    Check(Method<SetCurrentMediaType>(this.reader, 7)(
                        this.reader, FirstVideo, IntPtr.Zero, type));
                    this.ReadFormat();
                    PropVariant duration = new PropVariant();
                    try
                    {
                        Guid key = DurationKey;
                        Check(Method<GetPresentationAttribute>(this.reader, 12)(
                            this.reader, MediaSource, ref key, out duration));
                        // Rejects an unexpected value type, a nonpositive duration, or one beyond
                        // TimeSpan.FromHours(1).
                        if ((duration.Type != 20 && duration.Type != 21) ||
                            duration.Value <= 0 || duration.Value >
                            TimeSpan.FromHours(1).Ticks)
                            throw new InvalidDataException(
                                "Invalid packaged video duration.");
                        this.DurationTicks = duration.Value;
                    }
                    finally
                    {
                        // PropVariantClear runs even when validation throws, so the variant's
                        // contents are released on every path.
                        PropVariantClear(ref duration);
                    }
                    this.readSample = Method<ReadSample>(this.reader, 9);
                }
                catch
                {
                    // Release zeroes each pointer, so the second release of the same pointers in
                    // finally does nothing; Dispose then undoes COM and Media Foundation startup
                    // before the exception propagates.
                    Release(ref type);
                    Release(ref attributes);
                    Dispose();
                    throw;
                }
                finally
                {
                    Release(ref type);
                    Release(ref attributes);
                }
            }

            /// <summary>
            /// Runs at construction and again whenever Read sees a format-change flag, and
            /// refreshes the buffer size, stride and frame period from the reader's current output
            /// type.
            /// </summary>
            private void ReadFormat()
            {
                IntPtr type = IntPtr.Zero;
                try
                {
                    Check(Method<GetCurrentMediaType>(this.reader, 6)(
                        this.reader, FirstVideo, out type));
                    Guid key = Subtype, subtype;
                    Check(Method<GetGuid>(type, 10)(type, ref key, out subtype));
                    if (subtype != Rgb32)
                        throw new InvalidDataException("Video decoder did not produce RGB32.");
                    key = FrameSize;
                    ulong packedSize;
                    Check(Method<GetUInt64>(type, 8)(type, ref key, out packedSize));
                    // The high 32 bits carry the width and the low 32 bits the height; checked
                    // turns a value above int range into an overflow exception.
                    int width = checked((int)(packedSize >> 32));
                    int height = checked((int)(packedSize & 0xffffffff));
                    // Each side may be at most 2048 and the area at most 2,097,152 pixels, so 2048
                    // by 1024 fits and 2048 by 2048 does not.
                    if (width <= 0 || height <= 0 || width > 2048 || height > 2048 ||
                        (long)width * height > 2097152)
                        throw new InvalidDataException("Video frame exceeds pixel limits.");
                    if (this.Width == 0)
                    {
                        this.Width = width;
                        this.Height = height;
                    }
                    else if (this.bufferWidth != width || this.bufferHeight != height)
                    {
                        // A later size change is allowed only before any frame is read, and only
                        // to the original size rounded up to a multiple of 16. Example: 1920 by
                        // 1080 may become 1920 by 1088.
                        if (this.frameRead || width != ((this.Width + 15) & ~15) ||
                            height != ((this.Height + 15) & ~15))
                            throw new InvalidDataException("Unexpected video size change.");
                    }
                    this.bufferWidth = width;
                    this.bufferHeight = height;
                    key = DefaultStride;
                    uint packedStride;
                    // Prefers the stride stored on the type; if that lookup fails, the stride is
                    // computed from the format and buffer width.
                    if (Method<GetUInt32>(type, 7)(type, ref key, out packedStride) >= 0)
                        this.stride = unchecked((int)packedStride);
                    else
                        Check(MFGetStrideForBitmapInfoHeader(22u, width, out this.stride));
                    ValidateStride(this.stride, this.bufferWidth);
                    key = FrameRate;
                    ulong packedRate;
                    if (Method<GetUInt64>(type, 8)(type, ref key, out packedRate) >= 0 &&
                        (packedRate >> 32) > 0 && (packedRate & 0xffffffff) > 0)
                    {
                        // Frame period in 100 ns ticks is 1e7 * low / high. Example: a rate of 30
                        // over 1 gives 333,333 ticks, about 33.3 ms.
                        this.FrameTicks = checked((long)(1e7 *
                            (packedRate & 0xffffffff) / (packedRate >> 32)));
                    }
                    else
                    {
                        // Fallback when the rate is missing or has a zero part: 333,333 ticks, the
                        // same 33.3 ms period.
                        this.FrameTicks = 333333L;
                    }
                    // Accepts periods from 83,333 ticks (about 8.3 ms) to 10,000,000 ticks (1 s);
                    // Decode uses FrameTicks as the last frame's length at end of stream.
                    if (this.FrameTicks < 83333L || this.FrameTicks > 10000000L)
                        throw new InvalidDataException("Unsupported video frame rate.");
                }
                finally
                {
                    Release(ref type);
                }
            }
            /// <summary>
            /// Fills pixels with one frame and returns true, or returns false when the reader
            /// delivers no sample. end reports the end-of-stream flag independently, so the final
            /// call may return a frame and end together.
            /// </summary>
            public bool Read(byte[] pixels, out long timestamp, out bool end)
            {
                IntPtr sample = IntPtr.Zero, buffer = IntPtr.Zero, twoDBuffer = IntPtr.Zero;
                timestamp = 0;
                end = false;
                try
                {
                    uint actualStream, flags;
                    Check(this.readSample(this.reader, FirstVideo, 0,
                        out actualStream, out flags, out timestamp, out sample));
                    // Flag bit 1 aborts, bit 2 marks the end of the stream, and bits 16 or 32
                    // cause the output format to be reread before the sample is copied.
                    if ((flags & 1u) != 0)
                        throw new InvalidDataException("Video reader reported an error.");
                    if ((flags & 48u) != 0)
                        this.ReadFormat();
                    end = (flags & 2u) != 0;
                    if (sample == IntPtr.Zero)
                        return false;
                    Check(Method<ConvertToContiguousBuffer>(sample, 41)(sample, out buffer));
                    Guid interfaceId = Buffer2D;
                    // A sample buffer that also exposes the 2D interface reports its own first-row
                    // address and pitch; otherwise the flat buffer is read with the stride from
                    // ReadFormat.
                    if (Marshal.QueryInterface(buffer, ref interfaceId, out twoDBuffer) >= 0)
                    {
                        IntPtr top;
                        int pitch;
                        Check(Method<Lock2D>(twoDBuffer, 3)(twoDBuffer, out top, out pitch));
                        // Copies only the Width by Height region, so padding rows and columns of
                        // an aligned buffer are skipped.
                        try { CopyRows(top, pitch, pixels, this.Width, this.Height); }
                        finally { Check(Method<Unlock>(twoDBuffer, 4)(twoDBuffer)); }
                    }
                    else
                    {
                        IntPtr top;
                        uint maximum, length;
                        Check(Method<LockBuffer>(buffer, 3)(
                            buffer, out top, out maximum, out length));
                        try
                        {
                            // The flat buffer must hold all rows up to the last full row. Example:
                            // stride 7680 and height 1080 need 7680 * 1079 + 1920 * 4 = 8,294,400
                            // bytes.
                            if (Math.Abs((long)this.stride) * (this.bufferHeight - 1) +
                                this.bufferWidth * 4 > length || length > maximum)
                                throw new InvalidDataException("Video buffer is incomplete.");
                            // With a negative stride, the copy starts at the last row in memory
                            // and steps backward, so the image still comes out top row first.
                            CopyRows(this.stride < 0
                                ? IntPtr.Add(top, checked((this.bufferHeight - 1) *
                                    (0 - this.stride))) : top,
                                this.stride, pixels, this.Width, this.Height);
                        }
                        finally
                        {
                            Check(Method<Unlock>(buffer, 4)(buffer));
                        }
                    }
                    this.frameRead = true;
                    return true;
                }
                finally
                {
                    Release(ref twoDBuffer);
                    Release(ref buffer);
                    Release(ref sample);
                }
            }

            private static void ValidateStride(int pitch, int width)
            {
                // The absolute pitch must cover a full row of width * 4 bytes and may not exceed
                // 65,536; the sign is allowed.
                if (Math.Abs((long)pitch) < width * 4L || Math.Abs((long)pitch) > 65536)
                    throw new InvalidDataException("Invalid RGB32 stride.");
            }

            internal static void CopyRows(IntPtr top, int pitch, byte[] pixels,
                int width, int height)
            {
                ValidateStride(pitch, width);
                // The target array must be exactly width * height * 4 bytes; a shorter or longer
                // array is rejected before any copy.
                if (top == IntPtr.Zero || width <= 0 || height <= 0 ||
                    width > 2048 || height > 2048 || (long)width * height > 2097152 ||
                    pixels.Length != checked(width * height * 4))
                    throw new InvalidDataException("Invalid RGB32 frame.");
                int rowLength = width * 4;
                if (pitch == rowLength)
                {
                    Marshal.Copy(top, pixels, 0, pixels.Length);
                    return;
                }
                for (int y = 0; y < height; y++)
                {
                    // y * pitch is negative for a negative pitch, so IntPtr.Add walks upward in
                    // memory; checked guards the offset against overflow.
                    Marshal.Copy(IntPtr.Add(top, checked(y * pitch)),
                        pixels, y * rowLength, rowLength);
                }
            }

            public void Rewind()
            {
                Guid format = Guid.Empty;
                // Seeks to position zero with an empty format GUID, so the next ReadSample returns
                // the stream's first frame again.
                PropVariant position = new PropVariant { Type = 20, Value = 0 };
                Check(Method<SetCurrentPosition>(this.reader, 8)(
                    this.reader, ref format, ref position));
            }

            /// <summary>
            /// Safe to call twice: the pointer is zeroed and the flags are cleared, so a second
            /// call does nothing. Shutdown happens in the reverse order of startup.
            /// </summary>
            public void Dispose()
            {
                Release(ref this.reader);
                if (this.mfStarted)
                {
                    MFShutdown();
                    this.mfStarted = false;
                }
                if (this.comStarted)
                {
                    CoUninitialize();
                    this.comStarted = false;
                }
            }

            private static void Check(int result)
            {
                // Any negative HRESULT becomes a managed exception, which Decode later reduces to
                // its type name and HResult.
                if (result < 0)
                    Marshal.ThrowExceptionForHR(result);
            }

            private static void Release(ref IntPtr value)
            {
                if (value != IntPtr.Zero)
                {
                    // Each pointer obtained through an out parameter is released here exactly
                    // once, because the pointer is zeroed afterwards.
                    Marshal.Release(value);
                    value = IntPtr.Zero;
                }
            }

            /// <summary>
            /// Each native import is resolved only from the System32 directory.
            /// </summary>
            [DllImport("ole32.dll")]
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            private static extern int CoInitializeEx(IntPtr reserved, uint flags);
            [DllImport("ole32.dll")]
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            private static extern void CoUninitialize();
            [DllImport("ole32.dll")]
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            private static extern int PropVariantClear(ref PropVariant value);
            [DllImport("mfplat.dll")]
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            private static extern int MFStartup(uint version, uint flags);
            [DllImport("mfplat.dll")]
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            private static extern int MFShutdown();
            [DllImport("mfplat.dll")]
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            private static extern int MFCreateAttributes(out IntPtr attributes, uint count);
            [DllImport("mfplat.dll")]
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            private static extern int MFCreateMediaType(out IntPtr type);
            [DllImport("mfplat.dll")]
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            private static extern int MFGetStrideForBitmapInfoHeader(
                uint format, int width, out int stride);
            [DllImport("mfreadwrite.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            private static extern int MFCreateSourceReaderFromURL(
                string url, IntPtr attributes, out IntPtr reader);

            /// <summary>
            /// The slot is a zero-based index into the interface's function table; slots 0 to 2 are
            /// the standard COM QueryInterface, AddRef and Release, so every slot used here must
            /// match the interface's declared order.
            /// </summary>
            private static T Method<T>(IntPtr instance, int slot) where T : class
            {
                if (instance == IntPtr.Zero)
                    throw new InvalidOperationException("Missing media interface.");
                IntPtr table = Marshal.ReadIntPtr(instance);
                IntPtr pointer = Marshal.ReadIntPtr(table, slot * IntPtr.Size);
                // The delegate type T must match that slot's native signature exactly; a mismatch
                // is not detected and corrupts the call.
                return (T)(object)Marshal.GetDelegateForFunctionPointer(pointer, typeof(T));
            }

            private static void SetUInt(IntPtr attributes, Guid key, uint value)
            {
                // Slot 21 is used for the integer setter on the attribute store.
                Check(Method<SetUInt32>(attributes, 21)(attributes, ref key, value));
            }

            private static void SetGuid(IntPtr attributes, Guid key, Guid value)
            {
                Check(Method<SetGuidValue>(attributes, 24)(attributes, ref key, ref value));
            }

            /// <summary>
            /// Each delegate below uses StdCall and takes the interface pointer as its first
            /// argument, matching a COM method called through its function table.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private delegate int SetUInt32(IntPtr self, ref Guid key, uint value);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private delegate int SetGuidValue(IntPtr self, ref Guid key, ref Guid value);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private delegate int SetStreamSelection(IntPtr self, uint stream, int selected);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private delegate int GetCurrentMediaType(
                IntPtr self, uint stream, out IntPtr type);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private delegate int SetCurrentMediaType(
                IntPtr self, uint stream, IntPtr reserved, IntPtr type);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private delegate int ReadSample(
                IntPtr self, uint stream, uint flags,
                out uint actualStream, out uint actualFlags,
                out long timestamp, out IntPtr sample);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private delegate int SetCurrentPosition(
                IntPtr self, ref Guid format, ref PropVariant position);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private delegate int GetGuid(IntPtr self, ref Guid key, out Guid value);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private delegate int GetPresentationAttribute(
                IntPtr self, uint stream, ref Guid key, out PropVariant value);
            /// <summary>
            /// Mirrors the native variant: a 16-bit type code at offset 0 and a 64-bit value at
            /// offset 8, padded to 24 bytes so the native side can write the full structure.
            /// </summary>
            [StructLayout(LayoutKind.Explicit, Size = 24)]
            private struct PropVariant
            {
                [FieldOffset(0)]
                public ushort Type;
                [FieldOffset(8)]
                public long Value;
            }
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private delegate int GetUInt32(IntPtr self, ref Guid key, out uint value);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private delegate int GetUInt64(IntPtr self, ref Guid key, out ulong value);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private delegate int ConvertToContiguousBuffer(IntPtr self, out IntPtr buffer);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private delegate int Lock2D(IntPtr self, out IntPtr top, out int pitch);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private delegate int LockBuffer(
                IntPtr self, out IntPtr data, out uint maximum, out uint length);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private delegate int Unlock(IntPtr self);
        }
    }
}
