/*
 * Console start of the bridge. Makes a random pairing token, starts LanDiscoveryResponder with the
 * WebSocket port that discovery advertises (first argument, default 19847) and prints the mouse and
 * gamepad packets it raises, announces over mDNS every 60 s, saves the pairing QR code as
 * pairing-qr.png and reports the media session through MediaController. Each line on standard
 * input is a media command, or state for a JSON snapshot; end of input sends the goodbye
 * announcement and exits.
 */
using System;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace RemoteInputBridge
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 19847;
            string token = Guid.NewGuid().ToString("N").Substring(0, 8);
            Console.WriteLine("token: " + token);

            var responder = new LanDiscoveryResponder(GetLocalIp, port, () => token);
            responder.UdpMouseReceived += (session, dx, dy) => Console.WriteLine($"mouse {session} {dx} {dy}");
            responder.UdpGamepadReceived += (session, buttons, lx, ly, rx, ry, lt, rt) =>
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "gamepad {0} {1} {2} {3} {4} {5} {6} {7}", session, buttons, lx, ly, rx, ry, lt, rt));
            responder.Start();
            var announcer = new Timer(_ => responder.SendMdnsAnnouncement(120), null, 60000, 60000);

            string pairing = string.Format("{{\"name\":\"{0}\",\"ip\":\"{1}\",\"port\":{2},\"token\":\"{3}\"}}",
                WsServer.EscapeJson(Environment.MachineName), WsServer.EscapeJson(GetLocalIp()), port, WsServer.EscapeJson(token));
            using (var qr = QrEncoder.RenderBitmap(pairing, 8, 4)) qr.Save("pairing-qr.png", ImageFormat.Png);
            Console.WriteLine("pairing: " + pairing);
            Console.WriteLine("pairing QR: " + Path.GetFullPath("pairing-qr.png"));

            var media = new MediaController { DiagnosticLog = Console.WriteLine };
            media.MediaChanged += s => Console.WriteLine(!s.HasSession ? "media: no session" : string.Format(CultureInfo.InvariantCulture,
                "media: {0} \"{1}\" - {2} ({3}) {4:F0}/{5:F0} s [{6}] art {7}/{8}", s.IsPlaying ? "playing" : "paused",
                s.Title, s.Artist, s.Album, Math.Floor(s.PositionSec), Math.Floor(s.DurationSec), s.AppId, s.ThumbBase64.Length, s.LiveArtBase64.Length));
            media.Start();
            media.SetHasClients(true);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                if (parts[0] == "state")
                {
                    Console.WriteLine(StateJson(media.GetSnapshot()));
                    continue;
                }
                double.TryParse(parts.Length > 1 ? parts[1] : "", NumberStyles.Float, CultureInfo.InvariantCulture, out double positionSec);
                media.HandleAction(parts[0], positionSec);
            }

            announcer.Dispose();
            responder.Dispose();
            media.Dispose();
        }

        /// <summary>
        /// The first IPv4 address of an interface that is up and not loopback, looked up anew on
        /// every call; 127.0.0.1 when there is none.
        /// </summary>
        private static string GetLocalIp()
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var address in nic.GetIPProperties().UnicastAddresses)
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork) return address.Address.ToString();
            }
            return "127.0.0.1";
        }

        private static string StateJson(MediaStateInfo s)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "{{\"hasSession\":{0},\"appId\":\"{1}\",\"title\":\"{2}\",\"artist\":\"{3}\",\"album\":\"{4}\",\"isPlaying\":{5},\"positionSec\":{6},\"durationSec\":{7},\"thumbBase64\":\"{8}\",\"liveArtBase64\":\"{9}\"}}",
                s.HasSession ? "true" : "false", WsServer.EscapeJson(s.AppId), WsServer.EscapeJson(s.Title), WsServer.EscapeJson(s.Artist),
                WsServer.EscapeJson(s.Album), s.IsPlaying ? "true" : "false", s.PositionSec, s.DurationSec,
                WsServer.EscapeJson(s.ThumbBase64), WsServer.EscapeJson(s.LiveArtBase64));
        }
    }
}
