/*
 * Stands in for the Windows media-session API (Windows.Media.Control, Windows.Foundation,
 * Windows.Storage.Streams) and for a playing media app, with only the members MediaController
 * calls. The app is a playlist file named by RIB_MEDIA_SESSION, one track a line:
 * appId|title|artist|album|durationSec|thumbnail, the thumbnail an image path relative to the
 * playlist or empty. Unset or unreadable, there is no session. Otherwise the session starts on the
 * first track at 0 s, playing. Every operation has completed when it is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started, Completed, Canceled, Error }

    public delegate void AsyncOperationCompletedHandler<T>(IAsyncOperation<T> asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncOperation<T>
    {
        AsyncStatus Status { get; }
        AsyncOperationCompletedHandler<T> Completed { get; set; }
        T GetResults();
    }

    /// <summary>
    /// An operation that finished when it was made; a handler set later is called at once.
    /// </summary>
    public sealed class CompletedOperation<T> : IAsyncOperation<T>
    {
        private readonly T result;
        private AsyncOperationCompletedHandler<T> completed;

        public CompletedOperation(T result) { this.result = result; }

        public AsyncStatus Status => AsyncStatus.Completed;

        public AsyncOperationCompletedHandler<T> Completed
        {
            get => completed;
            set { completed = value; value?.Invoke(this, AsyncStatus.Completed); }
        }

        public T GetResults() => result;
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStreamReference
    {
        IAsyncOperation<ImageFileStream> OpenReadAsync();
    }

    /// <summary>
    /// A thumbnail image file, read whole each time it is opened.
    /// </summary>
    public sealed class FileStreamReference : IRandomAccessStreamReference
    {
        private readonly string path;

        public FileStreamReference(string path) { this.path = path; }

        public IAsyncOperation<ImageFileStream> OpenReadAsync() =>
            new CompletedOperation<ImageFileStream>(new ImageFileStream(File.ReadAllBytes(path)));
    }

    public sealed class ImageFileStream : IDisposable
    {
        private readonly byte[] bytes;

        public ImageFileStream(byte[] bytes) { this.bytes = bytes; }

        public ulong Size => (ulong)bytes.Length;

        public Stream GetInputStreamAt(ulong position) =>
            new MemoryStream(bytes, (int)position, bytes.Length - (int)position, false);

        public void Dispose() { }
    }

    /// <summary>
    /// LoadAsync reads up to the asked number of bytes from the input, and ReadBytes hands them
    /// out.
    /// </summary>
    public sealed class DataReader : IDisposable
    {
        private readonly Stream input;
        private byte[] loaded = new byte[0];

        public DataReader(Stream input) { this.input = input; }

        public IAsyncOperation<uint> LoadAsync(uint count)
        {
            loaded = new BinaryReader(input).ReadBytes((int)count);
            return new CompletedOperation<uint>((uint)loaded.Length);
        }

        public void ReadBytes(byte[] value) => Array.Copy(loaded, value, value.Length);

        public void Dispose() => input.Dispose();
    }
}

namespace Windows.Media.Control
{
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Playing, Paused }

    public sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        private readonly GlobalSystemMediaTransportControlsSession? session;

        private GlobalSystemMediaTransportControlsSessionManager(GlobalSystemMediaTransportControlsSession? session)
        {
            this.session = session;
        }

        /// <summary>
        /// Reads the playlist that RIB_MEDIA_SESSION names; a missing, unreadable or empty one
        /// leaves the manager without a session.
        /// </summary>
        public static IAsyncOperation<GlobalSystemMediaTransportControlsSessionManager> RequestAsync()
        {
            GlobalSystemMediaTransportControlsSession? session = null;
            try
            {
                string path = Environment.GetEnvironmentVariable("RIB_MEDIA_SESSION");
                if (!string.IsNullOrEmpty(path))
                {
                    var tracks = new List<string[]>();
                    foreach (string line in File.ReadAllLines(path))
                        if (line.Trim().Length > 0) tracks.Add(line.Split('|'));
                    if (tracks.Count > 0) session = new GlobalSystemMediaTransportControlsSession(tracks, Path.GetDirectoryName(Path.GetFullPath(path)));
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return new CompletedOperation<GlobalSystemMediaTransportControlsSessionManager>(new GlobalSystemMediaTransportControlsSessionManager(session));
        }

        public GlobalSystemMediaTransportControlsSession? GetCurrentSession() => session;
    }

    /// <summary>
    /// The playing app: a track index, playing or paused, and a position as of the last change.
    /// Every member takes the lock, so it is safe from several threads.
    /// </summary>
    public sealed class GlobalSystemMediaTransportControlsSession
    {
        private readonly List<string[]> tracks;
        private readonly string folder;
        private readonly object gate = new object();
        private int index;
        private bool playing = true;
        private TimeSpan position = TimeSpan.Zero;
        private DateTimeOffset lastUpdated = DateTimeOffset.UtcNow;

        internal GlobalSystemMediaTransportControlsSession(List<string[]> tracks, string folder)
        {
            this.tracks = tracks;
            this.folder = folder;
        }

        public string SourceAppUserModelId { get { lock (gate) return Field(0); } }

        public IAsyncOperation<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync()
        {
            lock (gate)
            {
                string thumbnail = Field(5);
                return new CompletedOperation<GlobalSystemMediaTransportControlsSessionMediaProperties>(new GlobalSystemMediaTransportControlsSessionMediaProperties
                {
                    Title = Field(1),
                    Artist = Field(2),
                    AlbumTitle = Field(3),
                    Thumbnail = thumbnail.Length > 0 ? new FileStreamReference(Path.Combine(folder, thumbnail)) : null
                });
            }
        }

        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo()
        {
            lock (gate)
            {
                return new GlobalSystemMediaTransportControlsSessionPlaybackInfo
                {
                    PlaybackStatus = playing ? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused
                };
            }
        }

        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties()
        {
            lock (gate)
            {
                return new GlobalSystemMediaTransportControlsSessionTimelineProperties
                {
                    StartTime = TimeSpan.Zero,
                    EndTime = Duration(),
                    MinSeekTime = TimeSpan.Zero,
                    MaxSeekTime = Duration(),
                    Position = position,
                    LastUpdatedTime = lastUpdated
                };
            }
        }

        public IAsyncOperation<bool> TryTogglePlayPauseAsync()
        {
            lock (gate)
            {
                // The position played since the last change is kept before the state flips.
                TimeSpan now = playing ? position + (DateTimeOffset.UtcNow - lastUpdated) : position;
                playing = !playing;
                return Change(index, now.Ticks);
            }
        }

        public IAsyncOperation<bool> TrySkipNextAsync()
        {
            lock (gate) return Change((index + 1) % tracks.Count, 0);
        }

        public IAsyncOperation<bool> TrySkipPreviousAsync()
        {
            lock (gate) return Change((index + tracks.Count - 1) % tracks.Count, 0);
        }

        public IAsyncOperation<bool> TryChangePlaybackPositionAsync(long requestedPlaybackPosition)
        {
            lock (gate) return Change(index, requestedPlaybackPosition);
        }

        /// <summary>
        /// Moves to the track at the position, held within the track, as of now.
        /// </summary>
        private IAsyncOperation<bool> Change(int track, long ticks)
        {
            index = track;
            position = TimeSpan.FromTicks(Math.Max(0, Math.Min(Duration().Ticks, ticks)));
            lastUpdated = DateTimeOffset.UtcNow;
            return new CompletedOperation<bool>(true);
        }

        private string Field(int i) => i < tracks[index].Length ? tracks[index][i].Trim() : "";

        private TimeSpan Duration() =>
            TimeSpan.FromSeconds(double.TryParse(Field(4), NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) ? Math.Max(0, seconds) : 0);
    }

    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties
    {
        public string Title { get; set; } = "";
        public string Artist { get; set; } = "";
        public string AlbumTitle { get; set; } = "";
        public IRandomAccessStreamReference? Thumbnail { get; set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
    {
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties
    {
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public TimeSpan MinSeekTime { get; set; }
        public TimeSpan MaxSeekTime { get; set; }
        public TimeSpan Position { get; set; }
        public DateTimeOffset LastUpdatedTime { get; set; }
    }
}
