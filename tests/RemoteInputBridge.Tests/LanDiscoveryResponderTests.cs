/*
 * Discovery, mDNS and the UDP input channel through a started LanDiscoveryResponder. Run inside
 * stubs/lan.sh only: traffic goes to 127.0.0.1, and the responder's own multicast stays in that
 * namespace. The responders share fixed ports, so these tests form one collection and never run at
 * once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace RemoteInputBridge.Tests
{
    [Collection("responder ports")]
    public class LanDiscoveryResponderTests
    {
        /// <summary>
        /// The port the responder is given, which the discovery reply and the SRV record are
        /// expected to carry back; it matches the program's default.
        /// </summary>
        const int WsPort = 19847;
        /// <summary>
        /// Returned by the address callback in place of a real interface address, so the reply, the
        /// TXT text and the A record (bytes 10, 20, 30, 40) can be checked exactly.
        /// </summary>
        const string Ip = "10.20.30.40";

        /// <summary>
        /// Sends one datagram to the loopback port and waits for one reply; a receive timeout
        /// surfaces as SocketException and comes back as null, which is how the tests assert that
        /// nothing was answered.
        /// </summary>
        static byte[] Exchange(UdpClient client, int port, byte[] packet)
        {
            client.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, port));
            IPEndPoint from = null;
            try { return client.Receive(ref from); }
            catch (SocketException) { return null; }
        }

        /// <summary>
        /// Binding to port 0 gives an ephemeral source port, so mDNS queries come from a port other
        /// than 5353; the 1500 ms timeout bounds each wait for a reply.
        /// </summary>
        static UdpClient Client() => new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)) { Client = { ReceiveTimeout = 1500 } };

        [Fact]
        public void ProbeGetsDiscoverReplyAndOtherTextNone()
        {
            using (var responder = new LanDiscoveryResponder(() => Ip, WsPort))
            using (var client = Client())
            {
                responder.Start();
                // Silence is expected first, so a shorter timeout keeps that wait brief; the
                // unknown V2 probe must get nothing while the V1 probe with a trailing newline is
                // answered.
                client.Client.ReceiveTimeout = 500;
                Assert.Null(Exchange(client, LanDiscoveryResponder.DiscoveryPort, Encoding.UTF8.GetBytes("RIB_DISCOVER_V2")));
                byte[] reply = Exchange(client, LanDiscoveryResponder.DiscoveryPort, Encoding.UTF8.GetBytes("RIB_DISCOVER_V1\n"));
                // An exact string compare, so key order, the missing whitespace and the escaped
                // machine name all count.
                Assert.Equal("{\"type\":\"discover_reply\",\"name\":\"" + WsServer.EscapeJson(Environment.MachineName)
                    + "\",\"ip\":\"" + Ip + "\",\"port\":" + WsPort + "}", Encoding.UTF8.GetString(reply));
            }
        }

        [Fact]
        public void EscapeJsonKeepsAnyNameInsideItsString()
        {
            Assert.Equal("My \\\"PC\\\"\\\\x\\u000a\\u0001é", WsServer.EscapeJson("My \"PC\"\\x\n\u0001é"));
        }

        /// <summary>
        /// A 12-byte DNS header with ID and flags zero and a question count of one in bytes 4–5,
        /// then length-prefixed ASCII labels, the zero terminator, type 12 (PTR) and class 1 (IN).
        /// </summary>
        static byte[] Query(params string[] labels)
        {
            var q = new List<byte> { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
            foreach (string label in labels) { q.Add((byte)label.Length); q.AddRange(Encoding.ASCII.GetBytes(label)); }
            q.AddRange(new byte[] { 0, 0, 12, 0, 1 });
            return q.ToArray();
        }

        /// <summary>
        /// Each answer as (owner name, type, rdata); the responder writes names whole, with no
        /// compression.
        /// </summary>
        static List<Tuple<string, int, byte[]>> Answers(byte[] p)
        {
            var list = new List<Tuple<string, int, byte[]>>();
            // Answers are read straight after the header, so the reply is expected to carry no
            // question entries.
            int i = 12;
            for (int n = 0; n < (p[6] << 8 | p[7]); n++)
            {
                var name = new List<string>();
                for (; p[i] != 0; i += p[i] + 1) name.Add(Encoding.UTF8.GetString(p, i + 1, p[i]));
                i++;
                // After the name come type (2 bytes), class (2) and TTL (4), so the rdata length
                // sits at offsets 8–9 and the rdata starts at 10.
                int length = p[i + 8] << 8 | p[i + 9];
                list.Add(Tuple.Create(string.Join(".", name), p[i] << 8 | p[i + 1], p.Skip(i + 10).Take(length).ToArray()));
                i += 10 + length;
            }
            return list;
        }

        [Fact]
        public void MdnsQueryFromOtherPortGetsUnicastAnswer()
        {
            using (var responder = new LanDiscoveryResponder(() => Ip, WsPort))
            using (var client = Client())
            {
                responder.Start();
                byte[] reply = Exchange(client, 5353, Query("_remoteinput", "_tcp", "local"));
                // 0x84 sets the response bit (0x80) and the authoritative bit (0x04).
                Assert.Equal(0x84, reply[2]);
                var answers = Answers(reply);
                // Expected order: PTR (12), SRV (33), TXT (16), A (1).
                Assert.Equal(new[] { 12, 33, 16, 1 }, answers.Select(a => a.Item2));
                Assert.Equal("_remoteinput._tcp.local", answers[0].Item1);
                byte[] srv = answers[1].Item3;
                // SRV rdata holds priority and weight in bytes 0–3, then the big-endian port.
                Assert.Equal(WsPort, srv[4] << 8 | srv[5]);
                string txt = Encoding.UTF8.GetString(answers[2].Item3);
                Assert.Contains("ip=" + Ip, txt);
                Assert.Contains("port=" + WsPort, txt);
                Assert.Equal(new byte[] { 10, 20, 30, 40 }, answers[3].Item3);

                // A service-type browse gets the same records behind a PTR to the service type.
                var browse = Answers(Exchange(client, 5353, Query("_services", "_dns-sd", "_udp", "local")));
                Assert.Equal(new[] { 12, 12, 33, 16, 1 }, browse.Select(a => a.Item2));
                Assert.Equal("_services._dns-sd._udp.local", browse[0].Item1);

                // Other names, and responses, get nothing.
                client.Client.ReceiveTimeout = 500;
                Assert.Null(Exchange(client, 5353, Query("_other", "_tcp", "local")));
                byte[] response = Query("_remoteinput", "_tcp", "local");
                // Marking the query as a response (0x84) must make the responder stay silent.
                response[2] = 0x84;
                Assert.Null(Exchange(client, 5353, response));
            }
        }

        [Fact]
        public void TokenCheckedPacketsRaiseMouseAndGamepadEvents()
        {
            // Collected into a BlockingCollection so the test thread can wait for each event with
            // a timeout.
            var events = new BlockingCollection<string>();
            using (var responder = new LanDiscoveryResponder(() => Ip, WsPort, () => "tok"))
            using (var client = Client())
            {
                responder.UdpMouseReceived += (s, dx, dy) => events.Add($"mouse {s} {dx} {dy}");
                responder.UdpGamepadReceived += (s, b, lx, ly, rx, ry, lt, rt) =>
                    events.Add(FormattableString.Invariant($"gamepad {s} {b} {lx} {ly} {rx} {ry} {lt} {rt}"));
                responder.Start();
                // The first four packets should raise nothing (wrong token, empty token, wrong
                // gamepad token, and a gamepad packet with too few fields); since only the first
                // two events taken are checked, any event from a rejected packet would arrive
                // first and fail the test.
                foreach (string packet in new[] { "RIBM|bad|s1|1|1", "RIBM||s1|1|1", "RIBG|bad|s2|1|0|0|0|0|0|0", "RIBG|tok|s2|1|0",
                    "RIBM|tok|s1|5|-3", "RIBG|tok|s2|513|0.5|-1|0.25|1e-1|x|1" })
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(packet);
                    client.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, LanDiscoveryResponder.DiscoveryPort));
                }
                Assert.True(events.TryTake(out string first, 3000));
                Assert.Equal("mouse s1 5 -3", first);
                Assert.True(events.TryTake(out string second, 3000));
                // The expected line shows buttons 513 passed through, 1e-1 read as 0.1 and the
                // unparseable x given as 0.
                Assert.Equal("gamepad s2 513 0.5 -1 0.25 0.1 0 1", second);
            }
        }
    }
}
