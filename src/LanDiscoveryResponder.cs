/*
 * Makes the PC discoverable on the local network and carries a low-latency input channel. A legacy
 * UDP listener answers an exact probe string with a JSON reply and turns token-checked mouse and
 * gamepad packets into events; an mDNS responder answers queries for the _remoteinput._tcp service
 * and announces itself at start and shutdown. Start opens both sockets, each with a background
 * thread, and a bind failure leaves the other working. Dispose clears the shared running flag and
 * closes the sockets, ending the blocked receives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RemoteInputBridge
{
    public sealed class LanDiscoveryResponder : IDisposable
    {
        public const int DiscoveryPort = 19846;      // UDP 回退端口（旧版）
        private const int MdnsPort = 5353;            // mDNS 标准端口
        private const string MdnsGroup = "224.0.0.251";
        private const string ProbeMagic = "RIB_DISCOVER_V1";

        /// <summary>
        /// Read on every reply, so a changed address is picked up without restarting.
        /// </summary>
        private readonly Func<string> ipProvider;
        private readonly int wsPort;
        /// <summary>
        /// Supplies the pairing token checked against each mouse and gamepad packet; when null
        /// those packets are dropped.
        /// </summary>
        private readonly Func<string> tokenProvider;

        private UdpClient udp;
        private Thread udpThread;
        private UdpClient mdns;
        private Thread mdnsThread;
        /// <summary>
        /// Multicast destination for every announcement and reply.
        /// </summary>
        private IPEndPoint mdnsEndPoint;
        /// <summary>
        /// volatile so the listener threads see the change made by Dispose.
        /// </summary>
        private volatile bool running;

        // UDP 传感器消息事件（纯 UDP 低延迟通道）
        public event Action<string, int, int> UdpMouseReceived;
        /// <summary>
        /// Like UdpMouseReceived, raised on the UDP listener thread; arguments are session id,
        /// button bits and the six axis values in packet order.
        /// </summary>
        public event Action<string, ushort, double, double, double, double, double, double> UdpGamepadReceived;

        /// <summary>
        /// Only stores the providers and builds the multicast endpoint; no socket opens until
        /// Start.
        /// </summary>
        public LanDiscoveryResponder(Func<string> ipProvider, int wsPort, Func<string> tokenProvider = null)
        {
            this.ipProvider = ipProvider;
            this.wsPort = wsPort;
            this.tokenProvider = tokenProvider;
            this.mdnsEndPoint = new IPEndPoint(IPAddress.Parse(MdnsGroup), MdnsPort);
        }

        public void Start()
        {
            // A second call while running does nothing.
            if (running) return;
            running = true;
            StartUdpFallback();
            StartMdnsResponder();
        }

        // ------------------ 旧版 UDP 广播探测（纯探索）------------------

        private void StartUdpFallback()
        {
            try
            {
                udp = new UdpClient();
                // ReuseAddress has to be set before Bind so the port can be shared with other
                // sockets.
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
                udp.EnableBroadcast = true;
                udpThread = new Thread(UdpListenLoop) { IsBackground = true };
                udpThread.Start();
            }
            catch
            {
                // 端口可能被占用，回退端口失败不影响主 mDNS 功能
                try { if (udp != null) udp.Close(); } catch { }
                // Leaving udp null marks the fallback as absent for the loop and for Dispose.
                udp = null;
            }
        }

        private void UdpListenLoop()
        {
            // Each Receive overwrites remote with the sender, which is where a discovery reply
            // goes.
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            while (running && udp != null)
            {
                try
                {
                    byte[] data = udp.Receive(ref remote);
                    if (data == null || data.Length == 0) continue;
                    // Trimming tolerates trailing whitespace; the input prefixes are tested before
                    // the probe so sensor packets never reach the discovery path.
                    string text = Encoding.UTF8.GetString(data).Trim();

                    // 传感器 UDP 包 —— 纯 UDP 低延迟通道（非发现）
                    if (text.StartsWith("RIBM|", StringComparison.Ordinal))
                    {
                        HandleUdpMouse(text);
                        continue;
                    }
                    if (text.StartsWith("RIBG|", StringComparison.Ordinal))
                    {
                        HandleUdpGamepad(text);
                        continue;
                    }

                    // Only the exact, case-sensitive probe gets a reply; anything else is ignored.
                    if (!string.Equals(text, ProbeMagic, StringComparison.Ordinal)) continue;
                    string ip = GetCurrentIp();
                    string name = Environment.MachineName ?? "Windows PC";
                    string json = string.Format(
                        "{{\"type\":\"discover_reply\",\"name\":\"{0}\",\"ip\":\"{1}\",\"port\":{2}}}",
                        WsServer.EscapeJson(name),
                        WsServer.EscapeJson(ip),
                        wsPort);
                    byte[] reply = Encoding.UTF8.GetBytes(json);
                    // The reply goes back to the probing address and port, not broadcast.
                    udp.Send(reply, reply.Length, remote);
                }
                catch
                {
                    // Errors while running are skipped and listening continues; after Dispose
                    // closes the socket the blocked Receive throws and the thread exits here.
                    if (!running) return;
                }
            }
        }

        // RIBM：鼠标相对移动  格式：RIBM|<token>|<sessionId>|<dx>|<dy>
        private void HandleUdpMouse(string msg)
        {
            // Dropped unparsed when nobody listens or no token source exists.
            if (UdpMouseReceived == null || tokenProvider == null) return;
            string[] parts = msg.Split('|');
            if (parts.Length < 5) return;
            string curToken = tokenProvider();
            // An empty current token rejects every packet; the match is exact and case-sensitive.
            if (string.IsNullOrEmpty(curToken) || !string.Equals(parts[1], curToken, StringComparison.Ordinal))
                return;
            int dx = 0, dy = 0;
            // Unparsable deltas become 0: RIBM|tok|s1|12|x with token tok raises (s1, 12, 0).
            int.TryParse(parts[3], out dx);
            int.TryParse(parts[4], out dy);
            UdpMouseReceived(parts[2], dx, dy);
        }

        // RIBG：手柄状态  格式：RIBG|<token>|<sessionId>|<buttons>|<lx>|<ly>|<rx>|<ry>|<lt>|<rt>
        private void HandleUdpGamepad(string msg)
        {
            if (UdpGamepadReceived == null || tokenProvider == null) return;
            string[] parts = msg.Split('|');
            // All ten fields are required; extra fields are ignored.
            if (parts.Length < 10) return;
            string curToken = tokenProvider();
            if (string.IsNullOrEmpty(curToken) || !string.Equals(parts[1], curToken, StringComparison.Ordinal))
                return;
            ushort buttons = 0;
            double lx = 0, ly = 0, rx = 0, ry = 0, lt = 0, rt = 0;
            // A button value that is not an integer from 0 to 65535 becomes 0.
            ushort.TryParse(parts[3], out buttons);
            // Invariant culture keeps the dot as decimal separator whatever the PC's regional
            // settings; a field that fails to parse becomes 0.
            double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out lx);
            double.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out ly);
            double.TryParse(parts[6], NumberStyles.Float, CultureInfo.InvariantCulture, out rx);
            double.TryParse(parts[7], NumberStyles.Float, CultureInfo.InvariantCulture, out ry);
            double.TryParse(parts[8], NumberStyles.Float, CultureInfo.InvariantCulture, out lt);
            double.TryParse(parts[9], NumberStyles.Float, CultureInfo.InvariantCulture, out rt);
            UdpGamepadReceived(parts[2], buttons, lx, ly, rx, ry, lt, rt);
        }

        // ------------------ mDNS / Bonjour 自研实现（RFC 6762 + RFC 6763）------------------

        private void StartMdnsResponder()
        {
            try
            {
                mdns = new UdpClient();
                mdns.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // mDNS 必须绑定到 5353 端口才能与标准 mDNS 解析器互操作
                mdns.Client.Bind(new IPEndPoint(IPAddress.Any, MdnsPort));
                // Joining the group is what delivers multicast queries; with loopback on, this
                // listener also hears its own replies and drops them by the response bit.
                mdns.JoinMulticastGroup(IPAddress.Parse(MdnsGroup));
                mdns.MulticastLoopback = true;

                mdnsThread = new Thread(MdnsListenLoop) { IsBackground = true };
                mdnsThread.Start();

                // 启动时主动广播一次，减少 PC 刚启动到手机发现页打开之间的窗口
                SendMdnsAnnouncement(120);
            }
            catch
            {
                // 回退仍有效，不需要崩溃
                try { if (mdns != null) mdns.Close(); } catch { }
                mdns = null;
            }
        }

        private void MdnsListenLoop()
        {
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            // Wire forms of _remoteinput._tcp.local and _services._dns-sd._udp.local, each label
            // preceded by its length as EncodeDnsName writes them, without the final zero byte.
            byte[] targetService = Encoding.ASCII.GetBytes("\x0C_remoteinput\x04_tcp\x05local");
            byte[] targetDQ = Encoding.ASCII.GetBytes("\x09_services\x07_dns-sd\x04_udp\x05local");
            while (running && mdns != null)
            {
                try
                {
                    byte[] data = mdns.Receive(ref remote);
                    // 12 bytes is the fixed DNS header; anything shorter cannot be a query.
                    if (data == null || data.Length < 12) continue;

                    // QR=1 的报文属于响应，避免响应相互触发造成广播风暴
                    // The high bit of the third byte is the QR flag.
                    if ((data[2] & 0x80) != 0) continue;

                    // 在报文里匹配目标服务类型 RRSTYPE（简易字节序匹配）
                    bool want = ContainsAsciiIgnoreCase(data, targetService);
                    // Names are found by a raw byte search anywhere in the packet, not by parsing
                    // questions; a packet naming both gets the plain reply without the browse PTR.
                    bool wantDQ = !want && ContainsAsciiIgnoreCase(data, targetDQ);
                    if (!want && !wantDQ) continue;

                    // A null reply means the address is not IPv4, so nothing is sent.
                    byte[] reply = BuildMdnsResponsePacket(120, wantDQ);
                    if (reply == null || reply.Length == 0) continue;

                    // 标准 mDNS：QU 响应通常直接回到多播组，由各监听器就绪处过滤
                    // 源端口不是 5353 的查询方期望单播回复，double send 保障
                    mdns.Send(reply, reply.Length, mdnsEndPoint);
                    if (remote.Port != MdnsPort)
                    {
                        try { mdns.Send(reply, reply.Length, remote); } catch { }
                    }
                }
                catch
                {
                    if (!running) return;
                }
            }
        }

        /// <summary>
        /// 组播 mDNS 公告，供手机 mDNS 解析器周期性接收，保持就绪。
        /// 通常应该每 ~30-60 秒发一次；同时能更快把 PC 引导起来。
        /// TTL 为 0 时表示取消公告（关机时发 0 则手机立刻清除）。
        /// </summary>
        public void SendMdnsAnnouncement(uint ttlSeconds)
        {
            // Does nothing if the responder failed to bind or Start has not run; send failures are
            // swallowed.
            if (mdns == null) return;
            try
            {
                byte[] packet = BuildMdnsResponsePacket(ttlSeconds, false);
                if (packet != null && packet.Length > 0)
                {
                    mdns.Send(packet, packet.Length, mdnsEndPoint);
                }
            }
            catch { }
        }

        private string GetCurrentIp()
        {
            try
            {
                string ip = ipProvider != null ? ipProvider() : null;
                if (!string.IsNullOrEmpty(ip)) return ip;
            }
            catch { }
            return "127.0.0.1";
        }

        /// <summary>
        /// mDNS 服务类型为 _remoteinput._tcp.local，服务实例名直接用电脑名。
        /// TXT 里写 IP、端口，确保客户端在不解析 SRV/A 时也能直连。
        /// 构建 mDNS ANSWER 响应包（标准 RFC 6763）：
        ///   PTR  _remoteinput._tcp.local -> instance
        ///   SRV  instance -> host:port
        ///   TXT  v=1 ip=&lt;IPv4&gt; port=&lt;wsPort&gt; name=&lt;instance&gt;
        ///   A    host -> IPv4
        /// </summary>
        private byte[] BuildMdnsResponsePacket(uint ttl, bool includeBrowsePtr)
        {
            // Returns null unless the current address parses as IPv4; an IPv6 string yields 16
            // bytes and is rejected.
            string myIp = GetCurrentIp();
            IPAddress ipAddr;
            if (!IPAddress.TryParse(myIp, out ipAddr)) return null;
            byte[] ipBytes = ipAddr.GetAddressBytes();
            if (ipBytes == null || ipBytes.Length != 4) return null;

            string machine = Environment.MachineName;
            if (string.IsNullOrEmpty(machine)) machine = "Windows-PC";
            // The two labels are sanitised differently: My PC.Home_1 becomes instance My PC-Home_1
            // and host my-pchome-1.
            string instanceLabel = SanitizeInstanceLabel(machine);
            string hostLabel = SanitizeHostLabel(machine);

            // Every record writes its names in full with no compression, so each record stands
            // alone.
            byte[] nameDQ = EncodeDnsName("_services", "_dns-sd", "_udp", "local");
            byte[] serviceName = EncodeDnsName("_remoteinput", "_tcp", "local");                   // "_remoteinput._tcp.local"
            byte[] instanceName = EncodeDnsName(instanceLabel, "_remoteinput", "_tcp", "local"); // "<name>._remoteinput._tcp.local"
            byte[] hostName = EncodeDnsName(hostLabel, "local");                                  // "<hostlabel>.local"

            List<byte> pkt = new List<byte>(512);
            // Must equal the number of WriteResourceRecord calls below: the browse PTR adds one to
            // PTR, SRV, TXT and A.
            int answerCount = includeBrowsePtr ? 5 : 4;
            // DNS header： ID=0x0000  Flags=0x8400 (QR=1 AA=1)
            WriteUInt16(pkt, 0x0000);
            WriteUInt16(pkt, 0x8400);
            WriteUInt16(pkt, 0x0000);                 // QDCOUNT = 0
            WriteUInt16(pkt, (ushort)answerCount);    // ANCOUNT = 4 / 5
            WriteUInt16(pkt, 0x0000);                 // NSCOUNT = 0
            WriteUInt16(pkt, 0x0000);                 // ARCOUNT = 0

            // PTR：_remoteinput._tcp.local -> instance._remoteinput._tcp.local
            if (includeBrowsePtr)
            {
                // Answers a service-type enumeration by pointing the meta-query name at the
                // service type.
                WriteResourceRecord(pkt, nameDQ, 0x000C, 0x0001, ttl, serviceName);
            }
            // PTR records keep plain class 1 without the cache-flush bit, unlike SRV, TXT and A
            // below.
            WriteResourceRecord(pkt, serviceName, 0x000C, 0x0001, ttl, instanceName);
            // SRV：instance -> host:port  (class 0x8001 = IN + cache flush)
            List<byte> srvRdata = new List<byte>(6 + hostName.Length);
            WriteUInt16(srvRdata, 0);           // priority
            WriteUInt16(srvRdata, 0);             // weight
            // Port is written as 16 bits.
            WriteUInt16(srvRdata, (ushort)wsPort);
            srvRdata.AddRange(hostName);
            WriteResourceRecord(pkt, instanceName, 0x0021, 0x8001, ttl, srvRdata.ToArray());

            // TXT：v=1 ip=<IPv4> port=<wsPort> name=<instance>
            string[] txts = new string[]
            {
                "v=1",
                "ip=" + myIp,
                "port=" + wsPort,
                "name=" + instanceLabel
            };
            byte[] txtRdata = EncodeTxtStrings(txts);
            WriteResourceRecord(pkt, instanceName, 0x0010, 0x8001, ttl, txtRdata);

            // A：host -> IPv4
            WriteResourceRecord(pkt, hostName, 0x0001, 0x8001, ttl, ipBytes);

            return pkt.ToArray();
        }

        /// <summary>
        /// Appends one record in wire order: name, type, class, TTL, RDATA length, RDATA, integers
        /// big-endian.
        /// </summary>
        private static void WriteResourceRecord(List<byte> buf, byte[] name, ushort type, ushort rrClass, uint ttl, byte[] rdata)
        {
            buf.AddRange(name);
            WriteUInt16(buf, type);
            WriteUInt16(buf, rrClass);
            WriteUInt32(buf, ttl);
            WriteUInt16(buf, (ushort)rdata.Length);
            buf.AddRange(rdata);
        }

        /// <summary>把标签序列编码为 DNS name 线路格式（长度前缀，以 0 结尾）。</summary>
        private static byte[] EncodeDnsName(params string[] labels)
        {
            // e.g. (_remoteinput, _tcp, local) gives 12 _remoteinput 4 _tcp 5 local 0, 25 bytes;
            // labels over 63 bytes are cut to 63.
            List<byte> buf = new List<byte>(64);
            for (int i = 0; i < labels.Length; i++)
            {
                byte[] raw = Encoding.UTF8.GetBytes(labels[i]);
                int len = Math.Min(raw.Length, 63);
                buf.Add((byte)len);
                for (int j = 0; j < len; j++) buf.Add(raw[j]);
            }
            buf.Add(0);
            return buf.ToArray();
        }

        /// <summary>TXT 记录 RDATA：每个 key=value 先一个字节长度再字符串，拼起来。</summary>
        private static byte[] EncodeTxtStrings(string[] entries)
        {
            List<byte> buf = new List<byte>(128);
            for (int i = 0; i < entries.Length; i++)
            {
                byte[] raw = Encoding.UTF8.GetBytes(entries[i]);
                int len = Math.Min(raw.Length, 255);
                buf.Add((byte)len);
                for (int j = 0; j < len; j++) buf.Add(raw[j]);
            }
            // With no entries the RDATA is one zero byte, an empty string, so it is never
            // zero-length.
            if (buf.Count == 0) buf.Add(0);
            return buf.ToArray();
        }

        private static string SanitizeInstanceLabel(string input)
        {
            // DNS-SD 实例标签不应含 '.'；空格视作普通字符
            string s = (input ?? "Windows-PC").Replace(".", "-").Trim();
            // Empty after trimming falls back to Windows-PC; longer names are cut to 48
            // characters.
            if (s.Length == 0) s = "Windows-PC";
            if (s.Length > 48) s = s.Substring(0, 48);
            return s;
        }

        private static string SanitizeHostLabel(string input)
        {
            // 主机名 A 记录标签：a-z0-9 和 -；'_' 与空格转 -，其余丢弃
            StringBuilder sb = new StringBuilder();
            // Lower-casing comes before filtering so capitals survive; output stops at 48
            // characters, edge hyphens are trimmed, and an all-non-ASCII name yields windows-pc.
            string raw = (input ?? "windows-pc").ToLowerInvariant();
            for (int i = 0; i < raw.Length && sb.Length < 48; i++)
            {
                char c = raw[i];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-')
                {
                    sb.Append(c);
                }
                else if (c == '_' || c == ' ')
                {
                    sb.Append('-');
                }
            }
            string result = sb.ToString().Trim('-');
            return result.Length > 0 ? result : "windows-pc";
        }

        private static void WriteUInt16(List<byte> buf, ushort val)
        {
            // Big-endian, the DNS wire byte order.
            buf.Add((byte)((val >> 8) & 0xFF));
            buf.Add((byte)(val & 0xFF));
        }

        private static void WriteUInt32(List<byte> buf, uint val)
        {
            buf.Add((byte)((val >> 24) & 0xFF));
            buf.Add((byte)((val >> 16) & 0xFF));
            buf.Add((byte)((val >> 8) & 0xFF));
            buf.Add((byte)(val & 0xFF));
        }

        private static bool ContainsAsciiIgnoreCase(byte[] haystack, byte[] needle)
        {
            // Tries every start position; false for a null or empty needle or a haystack shorter
            // than it.
            if (haystack == null || needle == null || needle.Length == 0 || haystack.Length < needle.Length) return false;
            for (int i = 0; i <= haystack.Length - needle.Length; i++)
            {
                bool ok = true;
                for (int j = 0; j < needle.Length; j++)
                {
                    byte a = haystack[i + j];
                    byte b = needle[j];
                    // Only ASCII A to Z are folded on both sides; length bytes and all other bytes
                    // must match exactly.
                    if (a >= 0x41 && a <= 0x5A) a += 0x20;
                    if (b >= 0x41 && b <= 0x5A) b += 0x20;
                    if (a != b) { ok = false; break; }
                }
                if (ok) return true;
            }
            return false;
        }

        public void Dispose()
        {
            // Cleared first so the listener threads treat the exceptions from closing as an exit.
            running = false;
            // 发送 TTL=0 的公告通知所有客户端"本服务已下线"（突然拔 Wi-Fi 不发也能靠过期）
            SendMdnsAnnouncement(0);
            // Sockets close only after the TTL 0 announcement, which needs mdns still open;
            // closing unblocks both receive loops.
            try { if (udp != null) udp.Close(); } catch { }
            try { if (mdns != null) mdns.Close(); } catch { }
        }
    }
}
