/*
 * Media state, media commands and the volume and media keys through MediaController as the program
 * starts it, over the media-session stand-in (a playlist that each test writes, named by
 * RIB_MEDIA_SESSION) and the SendInput stand-in (RIB_INPUT_LOG). The tests set process-wide
 * variables, so they form one collection and never run at once.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace RemoteInputBridge.Tests
{
    [Collection("media environment")]
    public class MediaControllerTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "rib-media-" + Guid.NewGuid().ToString("N"));
        readonly BlockingCollection<MediaStateInfo> changes = new BlockingCollection<MediaStateInfo>();
        MediaController media;

        public MediaControllerTests() => Directory.CreateDirectory(folder);

        public void Dispose()
        {
            media?.Dispose();
            Environment.SetEnvironmentVariable("RIB_MEDIA_SESSION", null);
            Environment.SetEnvironmentVariable("RIB_INPUT_LOG", null);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Starts the controller with a client, as the program does, over the given playlist
        /// lines (none: no playlist).
        /// </summary>
        void Start(params string[] playlist)
        {
            string path = Path.Combine(folder, "playlist.txt");
            if (playlist.Length > 0) File.WriteAllLines(path, playlist);
            Environment.SetEnvironmentVariable("RIB_MEDIA_SESSION", path);
            media = new MediaController();
            media.MediaChanged += changes.Add;
            media.Start();
            media.SetHasClients(true);
        }

        MediaStateInfo WaitFor(Func<MediaStateInfo, bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(8);
            while (changes.TryTake(out MediaStateInfo state, deadline - DateTime.UtcNow > TimeSpan.Zero ? deadline - DateTime.UtcNow : TimeSpan.Zero))
                if (condition(state)) return state;
            throw new TimeoutException("no matching media state");
        }

        static Image DataImage(string base64) => Image.FromStream(new MemoryStream(Convert.FromBase64String(base64)));

        [Fact]
        public void ReportsTrackStateAndArt()
        {
            Start("app.one|Song A|Artist A|Album A|240|cover.png", "app.one|Song B|Artist B|Album B|185|");
            // The cover is not there yet when the track starts; a later poll reads it.
            Assert.Equal("", WaitFor(s => s.HasSession).ThumbBase64);
            using (var cover = new Bitmap(800, 600)) cover.Save(Path.Combine(folder, "cover.png"), ImageFormat.Png);

            var state = WaitFor(s => s.ThumbBase64.Length > 0);
            Assert.Equal(new object[] { "app.one", "Song A", "Artist A", "Album A", true, 240.0 },
                new object[] { state.AppId, state.Title, state.Artist, state.Album, state.IsPlaying, state.DurationSec });
            Assert.StartsWith("data:image/jpeg;base64,", state.ThumbBase64);
            using (var thumb = DataImage(state.ThumbBase64.Substring("data:image/jpeg;base64,".Length)))
                Assert.Equal(new[] { 512, 384 }, new[] { thumb.Width, thumb.Height });
            Assert.InRange(state.LiveArtBase64.Length, 1, 1900);
            using (var live = DataImage(state.LiveArtBase64)) Assert.Equal(ImageFormat.Jpeg.Guid, live.RawFormat.Guid);
        }

        [Fact]
        public void CommandsChangeTheSession()
        {
            Start("app.one|Song A|Artist A|Album A|240|", "app.one|Song B|Artist B|Album B|185|");
            WaitFor(s => s.IsPlaying && s.Title == "Song A");

            media.HandleAction("play_pause", 0);
            WaitFor(s => !s.IsPlaying);
            media.HandleAction("next", 0);
            Assert.Equal(185, WaitFor(s => s.Title == "Song B").DurationSec);
            media.HandleAction("seek", 60);
            Assert.InRange(WaitFor(s => s.PositionSec > 1).PositionSec, 59.5, 60.5);
            media.HandleAction("seek", 1000);
            Assert.Equal(185, WaitFor(s => s.PositionSec > 61).PositionSec);
            Assert.False(media.GetSnapshot().IsPlaying);
            media.HandleAction("prev", 0);
            Assert.Equal("Song A", WaitFor(s => s.Title != "Song B").Title);
        }

        [Fact]
        public void WithoutSessionKeysGoToSendInput()
        {
            string log = Path.Combine(folder, "input.log");
            Environment.SetEnvironmentVariable("RIB_INPUT_LOG", log);
            Start();
            // Without a playlist there is no session, and play_pause goes out as a media key.
            Assert.False(WaitFor(s => true).HasSession);
            Assert.False(media.GetSnapshot().HasSession);

            media.HandleAction("vol_up", 0);
            media.HandleAction("vol_mute", 0);
            media.HandleAction("play_pause", 0);
            string[] expected = { "SendInput vk=0xAF down", "SendInput vk=0xAF up", "SendInput vk=0xAD down", "SendInput vk=0xAD up",
                "SendInput vk=0xB3 down", "SendInput vk=0xB3 up" };
            for (int i = 0; i < 50 && (!File.Exists(log) || File.ReadAllLines(log).Length < expected.Length); i++) Thread.Sleep(100);
            Assert.Equal(expected, File.ReadAllLines(log));
        }
    }
}
