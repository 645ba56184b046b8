/*
 * Polls the current system media session about once a second while remote clients are connected,
 * builds a MediaStateInfo from its metadata, playback status and timeline, and raises MediaChanged
 * only when a coarse signature of that state changes. Album art is decoded once per track into two
 * forms: a data URL with its longer side at most 512 pixels, and a compact base64 JPEG of at most
 * 1900 characters. Client commands enter through HandleAction. Volume keys, and playback keys when
 * no session exists, are injected with SendInput; other playback commands call the session. Seeks
 * are merged so a single worker applies only the newest target. Start must run before polling or
 * session commands do anything, and Dispose stops the timer and all loops.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Storage.Streams;
using WindowsMediaControl = Windows.Media.Control;

namespace RemoteInputBridge;

public sealed class MediaController : IDisposable
{
    /// <summary>
    /// Stays null until the request in Start completes within its timeout, and every poll and
    /// session command returns early while it is null.
    /// </summary>
    private WindowsMediaControl.GlobalSystemMediaTransportControlsSessionManager? manager;
    private Timer? pollTimer;
    public event Action<MediaStateInfo>? MediaChanged;
    public Action<string>? DiagnosticLog;
    /// <summary>
    /// Last emitted signature, compared in PollOnce so a poll that finds the same whole-second
    /// state raises no event.
    /// </summary>
    private string lastSignature = "";
    /// <summary>
    /// App id, title and artist of the track whose art is cached in the next two fields, so
    /// thumbnails are decoded once per track rather than on every poll.
    /// </summary>
    private string lastThumbKey = "";
    private string lastThumbBase64 = "";
    private string lastLiveArtBase64 = "";
    private volatile bool disposed;
    /// <summary>
    /// While false, timer polls skip all work and only forced polls run.
    /// </summary>
    private volatile bool hasClients;
    /// <summary>
    /// Replaced as a whole under stateLock and copied out by GetSnapshot.
    /// </summary>
    private MediaStateInfo lastState = new();
    private readonly object stateLock = new();
    private readonly object pollLock = new();
    private readonly object seekLock = new();
    /// <summary>
    /// This flag, pendingSeekSec and seekWorkerRunning are touched only under seekLock. Together
    /// they keep at most one seek worker running and hold only the newest requested position.
    /// </summary>
    private bool hasPendingSeek;
    private double pendingSeekSec;
    private bool seekWorkerRunning;
    /// <summary>
    /// UTC ticks of the latest seek request or attempt, accessed with Interlocked. PollOnce holds
    /// back stale timeline reports for 1400 ms after it.
    /// </summary>
    private long lastSeekTicks;

    [DllImport("user32.dll")]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    public void SetHasClients(bool active)
    {
        hasClients = active;
        // A newly connected client gets the current state straight away through a forced poll,
        // even when the signature has not changed.
        if (active) ThreadPool.QueueUserWorkItem(_ => PollOnce(true));
    }

    public MediaStateInfo GetSnapshot()
    {
        lock (stateLock)
        {
            // Returns a field-by-field copy, so callers never share the object that PollOnce later
            // replaces.
            return new MediaStateInfo
            {
                HasSession = lastState.HasSession,
                AppId = lastState.AppId,
                Title = lastState.Title,
                Artist = lastState.Artist,
                Album = lastState.Album,
                IsPlaying = lastState.IsPlaying,
                PositionSec = lastState.PositionSec,
                DurationSec = lastState.DurationSec,
                ThumbBase64 = lastState.ThumbBase64,
                LiveArtBase64 = lastState.LiveArtBase64
            };
        }
    }

    public void Start()
    {
        ThreadPool.QueueUserWorkItem(_ =>
        {
            // Waits at most 3000 ms for the manager. On failure or timeout the manager stays null,
            // yet the timer still starts and each poll returns at once.
            try { manager = AwaitOp(WindowsMediaControl.GlobalSystemMediaTransportControlsSessionManager.RequestAsync(), 3000); }
            catch { }
            if (disposed) return;
            // First poll runs after 500 ms and then every 900 ms, on thread-pool threads.
            pollTimer = new Timer(__ => PollOnce(false), null, 500, 900);
        });
    }

    /// <summary>
    /// forceEmit makes the poll run without clients and raise MediaChanged even when nothing
    /// changed. It is used after a command and when a client connects.
    /// </summary>
    private void PollOnce(bool forceEmit)
    {
        if (disposed || manager == null) return;
        if (!forceEmit && !hasClients) return;
        // One poll at a time touches the art cache and signature: a timer poll that finds another
        // running is skipped, and a forced poll waits for it.
        if (!Monitor.TryEnter(pollLock, forceEmit ? Timeout.Infinite : 0)) return;
        try
        {
            var session = manager.GetCurrentSession();
            var info = new MediaStateInfo();
            if (session != null)
            {
                info.HasSession = true;
                info.AppId = session.SourceAppUserModelId ?? "";
                // Metadata, status and timeline each have their own catch, so a failure reading
                // one still leaves the others filled in.
                try
                {
                    var props = AwaitOp(session.TryGetMediaPropertiesAsync(), 1000);
                    if (props != null)
                    {
                        info.Title = props.Title ?? "";
                        info.Artist = props.Artist ?? "";
                        info.Album = props.AlbumTitle ?? "";
                        var thumbKey = info.AppId + "|" + info.Title + "|" + info.Artist;
                        if (thumbKey != lastThumbKey)
                        {
                            // Art is read only when the key changes. The key is kept only once art
                            // was read, so art not yet available is tried again on the next poll.
                            // If an app swaps artwork without changing title or artist, the cached
                            // images are kept.
                            lastThumbBase64 = ReadThumbnailDataUrl(props.Thumbnail, out var liveArt);
                            lastLiveArtBase64 = liveArt;
                            lastThumbKey = lastThumbBase64.Length > 0 ? thumbKey : "";
                        }
                        info.ThumbBase64 = lastThumbBase64;
                        info.LiveArtBase64 = lastLiveArtBase64;
                    }
                }
                catch { }
                try
                {
                    var pbInfo = session.GetPlaybackInfo();
                    if (pbInfo != null)
                    {
                        info.IsPlaying = pbInfo.PlaybackStatus == WindowsMediaControl.GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
                    }
                }
                catch { }
                try
                {
                    var timeline = session.GetTimelineProperties();
                    if (timeline != null)
                    {
                        var start = timeline.StartTime.TotalSeconds;
                        var end = timeline.EndTime.TotalSeconds;
                        var position = timeline.Position.TotalSeconds;
                        // While playing, the reported position is as of LastUpdatedTime, so the
                        // time since then is added. For example, 30 s last updated 4 s ago gives
                        // 34 s. Elapsed values outside 0 to 3600 s are ignored.
                        if (info.IsPlaying && timeline.LastUpdatedTime > DateTimeOffset.MinValue)
                        {
                            var elapsed = (DateTimeOffset.UtcNow - timeline.LastUpdatedTime).TotalSeconds;
                            if (elapsed > 0 && elapsed < 3600) position += elapsed;
                        }
                        // Duration and position are set only when end is after start. Position is
                        // made relative to start and clamped to 0..duration, e.g. start 10, end
                        // 250, position 300 gives duration 240 and position 240.
                        if (end > start)
                        {
                            info.DurationSec = Math.Max(0, end - start);
                            info.PositionSec = Math.Max(0, Math.Min(info.DurationSec, position - start));
                        }
                    }
                }
                catch { }
            }
            // Seconds are floored, so during playback the signature changes about once a second
            // and most polls emit. Art is left out because it follows title and artist.
            var sig = $"{info.HasSession}|{info.AppId}|{info.Title}|{info.Artist}|{info.IsPlaying}|{Math.Floor(info.PositionSec):F0}|{Math.Floor(info.DurationSec):F0}";
            // Within 1400 ms of a seek, a changed state for the same title is dropped without
            // being stored, so clients keep the position they just chose. A different track or a
            // lost session still goes through.
            if (DateTime.UtcNow.Ticks - Interlocked.Read(ref lastSeekTicks) < TimeSpan.FromMilliseconds(1400).Ticks)
            {
                if (sig != lastSignature)
                {
                    lock (stateLock)
                    {
                        if (lastState.HasSession && info.HasSession && lastState.Title == info.Title)
                        {
                            // Windows can briefly return the old timeline value right after a seek.
                            return;
                        }
                    }
                }
            }
            lock (stateLock) lastState = info;
            if (forceEmit || sig != lastSignature)
            {
                lastSignature = sig;
                MediaChanged?.Invoke(info);
            }
        }
        catch { }
        finally { Monitor.Exit(pollLock); }
    }

    /// <summary>
    /// positionSec is used only by seek. When a session exists, an unrecognised action reaches the
    /// worker and only causes a forced poll.
    /// </summary>
    public void HandleAction(string action, double positionSec)
    {
        if (disposed) return;
        if (action == "vol_up") { SendMediaKey(0xAF); return; }
        if (action == "vol_down") { SendMediaKey(0xAE); return; }
        if (action == "vol_mute") { SendMediaKey(0xAD); return; }
        if (action == "seek")
        {
            // Stamped before queuing, so polls start holding back stale positions at once.
            Interlocked.Exchange(ref lastSeekTicks, DateTime.UtcNow.Ticks);
            var startWorker = false;
            lock (seekLock)
            {
                // Overwrites any target not yet taken, so a burst of seeks collapses to the newest
                // one. Negative positions become 0.
                pendingSeekSec = Math.Max(0, positionSec);
                hasPendingSeek = true;
                if (!seekWorkerRunning)
                {
                    seekWorkerRunning = true;
                    startWorker = true;
                }
            }
            if (startWorker) ThreadPool.QueueUserWorkItem(_ => ProcessPendingSeeks());
            return;
        }
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                if (manager == null) return;
                var session = manager.GetCurrentSession();
                // Without a session the command is sent as a media key, so the foreground app may
                // still react.
                if (session == null)
                {
                    if (action == "play_pause") SendMediaKey(0xB3);
                    else if (action == "next") SendMediaKey(0xB0);
                    else if (action == "prev") SendMediaKey(0xB1);
                    return;
                }
                if (action == "play_pause") AwaitOp(session.TryTogglePlayPauseAsync(), 1000);
                else if (action == "next") AwaitOp(session.TrySkipNextAsync(), 1000);
                else if (action == "prev") AwaitOp(session.TrySkipPreviousAsync(), 1000);
                // The short pause gives the app time to update before the forced poll reports its
                // new state.
                Thread.Sleep(120);
                PollOnce(true);
            }
            catch { }
        });
    }

    /// <summary>
    /// Takes the newest target until none remains. seekWorkerRunning is cleared inside the same
    /// lock HandleAction checks, so a request arriving as the worker exits is either picked up here
    /// or starts a new worker.
    /// </summary>
    private void ProcessPendingSeeks()
    {
        while (!disposed)
        {
            double targetSec;
            lock (seekLock)
            {
                if (!hasPendingSeek)
                {
                    seekWorkerRunning = false;
                    return;
                }
                targetSec = pendingSeekSec;
                hasPendingSeek = false;
            }
            try
            {
                if (manager != null)
                {
                    var session = manager.GetCurrentSession();
                    if (session != null)
                    {
                        var timeline = session.GetTimelineProperties();
                        var startSec = timeline?.StartTime.TotalSeconds ?? 0;
                        // Targets are relative to the timeline start, matching PositionSec from
                        // PollOnce. For example, start 5 s and target 60 s gives 65 s in ticks,
                        // which is then clamped to the seek range when that range is non-empty.
                        var ticks = (long)((startSec + targetSec) * TimeSpan.TicksPerSecond);
                        if (timeline != null && timeline.MaxSeekTime > timeline.MinSeekTime)
                        {
                            var min = timeline.MinSeekTime.Ticks;
                            var max = timeline.MaxSeekTime.Ticks;
                            if (ticks < min) ticks = min;
                            if (ticks > max) ticks = max;
                        }
                        // A rejected or timed-out change is retried once after 150 ms, because
                        // AwaitOp returns false for both.
                        bool ok = AwaitOp(session.TryChangePlaybackPositionAsync(ticks), 1500);
                        if (!ok)
                        {
                            Thread.Sleep(150);
                            ok = AwaitOp(session.TryChangePlaybackPositionAsync(ticks), 1500);
                        }
                        DiagnosticLog?.Invoke($"SMTC seek {targetSec:F1}s ({session.SourceAppUserModelId}) -> {(ok ? "OK" : "Rejected")}");
                    }
                }
                // Restamped after each attempt so the 1400 ms window counts from when the seek was
                // applied. The 80 ms pause spaces out successive seeks.
                Interlocked.Exchange(ref lastSeekTicks, DateTime.UtcNow.Ticks);
                Thread.Sleep(80);
            }
            catch (Exception ex) { DiagnosticLog?.Invoke("SMTC seek error: " + ex.Message); }
        }
    }

    /// <summary>
    /// Returns null when no JPEG encoder is registered, and callers then save with the default JPEG
    /// settings.
    /// </summary>
    private static ImageCodecInfo? GetJpegCodec()
    {
        var codecs = ImageCodecInfo.GetImageEncoders();
        for (int i = 0; i < codecs.Length; i++)
            if (codecs[i].FormatID == ImageFormat.Jpeg.Guid)
                return codecs[i];
        return null;
    }

    /// <summary>
    /// Tries 64, 52 and 44 pixel squares at falling quality and returns the first base64 string of
    /// at most 1900 characters, or an empty string if even the smallest is too long.
    /// </summary>
    private static string BuildCompactLiveActivityArt(Image src, ImageCodecInfo? jpegCodec)
    {
        if (src == null || src.Width <= 0 || src.Height <= 0) return "";
        int[] sizes = { 64, 52, 44 };
        long[] qualities = { 54, 46, 38 };
        for (int i = 0; i < sizes.Length; i++)
        {
            int dim = sizes[i];
            using var bmp = new Bitmap(dim, dim);
            using var g = Graphics.FromImage(bmp);
            using var ms = new MemoryStream();
            g.CompositingQuality = CompositingQuality.HighQuality;
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // Crop instead of stretching so the artwork does not become distorted.
            double scale = Math.Max(dim / (double)src.Width, dim / (double)src.Height);
            int dw = (int)Math.Round(src.Width * scale);
            int dh = (int)Math.Round(src.Height * scale);
            int dx = (dim - dw) / 2;
            int dy = (dim - dh) / 2;
            g.DrawImage(src, dx, dy, dw, dh);
            if (jpegCodec != null)
            {
                using var ep = new EncoderParameters(1);
                ep.Param[0] = new EncoderParameter(Encoder.Quality, qualities[i]);
                bmp.Save(ms, jpegCodec, ep);
            }
            else
            {
                bmp.Save(ms, ImageFormat.Jpeg);
            }
            var candidate = Convert.ToBase64String(ms.ToArray());
            if (candidate.Length <= 1900) return candidate;
        }
        return "";
    }

    /// <summary>
    /// Returns the scaled art as a data URL and the compact art, without a prefix, through
    /// liveArtBase64. A missing, empty or over-8 MB stream, or any exception, gives an empty URL.
    /// </summary>
    private static string ReadThumbnailDataUrl(IRandomAccessStreamReference? thumbRef, out string liveArtBase64)
    {
        liveArtBase64 = "";
        if (thumbRef == null) return "";
        try
        {
            using var stream = AwaitOp(thumbRef.OpenReadAsync(), 1200);
            if (stream == null || stream.Size == 0 || stream.Size > 8 * 1024 * 1024) return "";
            // The cast cannot overflow because the size was capped at 8 MB above.
            var size = (uint)stream.Size;
            using var reader = new DataReader(stream.GetInputStreamAt(0));
            var loaded = AwaitOp(reader.LoadAsync(size), 1200);
            if (loaded == 0) return "";
            var bytes = new byte[loaded];
            reader.ReadBytes(bytes);
            using var input = new MemoryStream(bytes);
            using var original = Image.FromStream(input);
            var jpegCodec = GetJpegCodec();
            liveArtBase64 = BuildCompactLiveActivityArt(original, jpegCodec);
            int max = 512;
            int w = original.Width;
            int h = original.Height;
            if (w <= 0 || h <= 0) return "";
            // The scale is capped at 1, so small art is never enlarged. For example, 1000x600
            // gives scale 0.512 and a 512x307 image.
            double scale = Math.Min(1.0, max / (double)Math.Max(w, h));
            int nw = Math.Max(1, (int)Math.Round(w * scale));
            int nh = Math.Max(1, (int)Math.Round(h * scale));
            using var small = new Bitmap(nw, nh);
            using var g = Graphics.FromImage(small);
            using var ms = new MemoryStream();
            g.CompositingQuality = CompositingQuality.HighQuality;
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(original, 0, 0, nw, nh);
            if (jpegCodec != null)
            {
                using var ep = new EncoderParameters(1);
                ep.Param[0] = new EncoderParameter(Encoder.Quality, 88L);
                small.Save(ms, jpegCodec, ep);
            }
            else
            {
                small.Save(ms, ImageFormat.Jpeg);
            }
            return "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
        }
        catch { return ""; }
    }

    /// <summary>
    /// Blocks until the WinRT operation completes or timeoutMs passes, returning default on
    /// timeout, error or cancellation. Status is checked again after the handler is attached, in
    /// case the operation finished in between.
    /// </summary>
    private static T? AwaitOp<T>(Windows.Foundation.IAsyncOperation<T> op, int timeoutMs)
    {
        if (op == null) return default;
        if (op.Status == Windows.Foundation.AsyncStatus.Completed) return op.GetResults();
        var ev = new ManualResetEventSlim(false);
        op.Completed = (info, status) => ev.Set();
        if (op.Status == Windows.Foundation.AsyncStatus.Completed) return op.GetResults();
        ev.Wait(timeoutMs);
        return op.Status == Windows.Foundation.AsyncStatus.Completed ? op.GetResults() : default;
    }

    /// <summary>
    /// These layouts mirror the native input record. The union includes the mouse member so that
    /// Marshal.SizeOf gives the record size SendInput expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint type;
        public InputUnion data;
    }
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput mouse;
        [FieldOffset(0)] public KeyboardInput keyboard;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort key;
        public ushort scan;
        public uint flags;
        public uint time;
        public UIntPtr extra;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int x;
        public int y;
        public uint data;
        public uint flags;
        public uint time;
        public UIntPtr extra;
    }
    /// <summary>
    /// Sends two keyboard inputs for the same virtual key, the second with the key-up flag, so the
    /// system sees one press followed by one release.
    /// </summary>
    private static void SendMediaKey(ushort vk)
    {
        var inputs = new Input[2];
        inputs[0].type = 1; inputs[0].data.keyboard.key = vk;
        inputs[1].type = 1; inputs[1].data.keyboard.key = vk; inputs[1].data.keyboard.flags = 0x0002;
        SendInput(2, inputs, Marshal.SizeOf(typeof(Input)));
    }

    /// <summary>
    /// Setting disposed ends polls, actions and the seek loop at their next check, and work already
    /// running finishes.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        pollTimer?.Dispose();
    }
}
