/*
 * Holds one snapshot of media playback; string fields start empty rather than null, and both
 * artwork fields carry base64 text.
 */
namespace RemoteInputBridge
{
    public sealed class MediaStateInfo
    {
        public bool HasSession;
        public string AppId = "";
        public string Title = "";
        public string Artist = "";
        public string Album = "";
        public bool IsPlaying;
        public double PositionSec;
        public double DurationSec;
        public string ThumbBase64 = "";     // 歌曲/海报封面（base64）
        public string LiveArtBase64 = "";   // 实况封面（base64）
    }
}
