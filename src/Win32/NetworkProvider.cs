/*
 * Finds DNS-SD devices one interface at a time. DiscoverInternal picks each usable interface and
 * its IPv4 address. Discover runs up to four query rounds over one UDP socket bound to that
 * address, with Query encoding the questions and ReadAnswers and ReadName parsing the replies into
 * that interface's Answers. Each round asks only what earlier answers made possible: service
 * types, then instances, then SRV, then A. The reported set is shared by all interfaces, so an
 * instance seen on two of them is reported once, for the first interface that completed it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Brimeto.Zenlelix.IO.Internal;

namespace Brimeto.Zenlelix.IO.Win32
{
    /// <summary>
    /// Finds network devices with DNS-SD over multicast DNS (RFC 6762 / 6763). On every interface
    /// that is up, multicast-capable and has an IPv4 address it asks for the service types, then
    /// for their instances, then for what the answers left out, and reports each instance whose
    /// SRV and A records arrived once, with the interface it was found on.
    /// </summary>
    internal class NetworkProvider : DeviceProviderBase, IDeviceProvider<INetworkDevice>
    {
        private const string ServiceTypes = "_services._dns-sd._udp.local";
        /// <summary>
        /// DNS resource record type codes: A is 1, PTR is 12 and SRV is 33.
        /// </summary>
        private const ushort TypeA = 1;
        private const ushort TypePtr = 12;
        private const ushort TypeSrv = 33;
        /// <summary>
        /// At most four rounds of 500 ms, so one interface takes no more than about two seconds.
        /// </summary>
        private const int Rounds = 4;
        private const int RoundMilliseconds = 500;
        /// <summary>
        /// The standard mDNS IPv4 multicast group and port.
        /// </summary>
        private static readonly IPEndPoint MdnsEndPoint = new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);

        /// <summary>
        /// What the answers on one interface told so far; names compare without case, as in DNS.
        /// </summary>
        private class Answers
        {
            /// <summary>
            /// Service type names from PTR answers to the ServiceTypes name, e.g.
            /// "_ipp._tcp.local".
            /// </summary>
            public readonly HashSet<string> Types = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Full instance name mapped to its service type. Only instances whose name ends in "."
            /// plus the type are kept.
            /// </summary>
            public readonly Dictionary<string, string> TypeOfInstance = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Instance name mapped to its SRV target host and port.
            /// </summary>
            public readonly Dictionary<string, KeyValuePair<string, int>> Services = new Dictionary<string, KeyValuePair<string, int>>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Host name mapped to the IPv4 address from its A record.
            /// </summary>
            public readonly Dictionary<string, IPAddress> Hosts = new Dictionary<string, IPAddress>(StringComparer.OrdinalIgnoreCase);
        }

        public override LinkType LinkType => LinkType.Network;

        public new INetworkDevice GetDevice(IDeviceInfo info)
        {
            // The base returns the stored info or null. Everything this provider reports is a
            // NetworkDevice, so the cast holds, and a null stays null.
            return (INetworkDevice)base.GetDevice(info);
        }

        protected override void DiscoverInternal()
        {
            // Shared across interfaces, so the first interface in enumeration order that completes
            // an instance is the one it is reported with.
            var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus != OperationalStatus.Up || !networkInterface.SupportsMulticast)
                {
                    continue;
                }
                var address = HaLowInternal.AccessPoint.GetIpV4(networkInterface.GetIPProperties().UnicastAddresses);
                // An interface for which GetIpV4 returns null is skipped.
                if (address != null)
                {
                    Discover(networkInterface, address, reported);
                }
            }
        }

        private void Discover(NetworkInterface networkInterface, IPAddress address, HashSet<string> reported)
        {
            var answers = new Answers();
            var asked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Binding to the interface address with port 0 gives an ephemeral port. Under RFC
            // 6762, responders answer such a one-shot query by unicast to that port, so the socket
            // joins no multicast group.
            using (var client = new UdpClient(new IPEndPoint(address, 0)))
            {
                // Sends the multicast query out of this interface instead of the one the routing
                // table would pick.
                client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, address.GetAddressBytes());
                // mDNS expects a TTL of 255 on its packets.
                client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
                for (var round = 0; round < Rounds; round++)
                {
                    // Each round's candidates are the root service-types PTR, a PTR per known
                    // type, an SRV per instance without one, and an A per SRV target without an
                    // address. The asked set drops anything already sent, and ToList runs that
                    // filter once. So round 0 asks only the root, and round 1 asks the types
                    // learned in round 0.
                    var questions = new[] { new KeyValuePair<string, ushort>(ServiceTypes, TypePtr) }
                        .Concat(answers.Types.Select(type => new KeyValuePair<string, ushort>(type, TypePtr)))
                        .Concat(answers.TypeOfInstance.Keys.Where(instance => !answers.Services.ContainsKey(instance))
                            .Select(instance => new KeyValuePair<string, ushort>(instance, TypeSrv)))
                        .Concat(answers.Services.Values.Where(service => !answers.Hosts.ContainsKey(service.Key))
                            .Select(service => new KeyValuePair<string, ushort>(service.Key, TypeA)))
                        .Where(question => asked.Add(question.Key + "/" + question.Value)).ToList();
                    // Stops early when nothing new can be asked. With no responders at all, only
                    // the first 500 ms is spent.
                    if (questions.Count == 0)
                    {
                        break;
                    }
                    var query = Query(questions);
                    client.Send(query, query.Length, MdnsEndPoint);
                    // Each round listens for 500 ms, counted from the moment its query is sent.
                    var end = DateTime.Now.AddMilliseconds(RoundMilliseconds);
                    int wait;
                    // Poll takes microseconds, hence the factor of 1000. The loop ends when the
                    // deadline passes or when no packet arrives in the time left.
                    while ((wait = (int)(end - DateTime.Now).TotalMilliseconds) > 0 && client.Client.Poll(wait * 1000, SelectMode.SelectRead))
                    {
                        var remote = new IPEndPoint(IPAddress.Any, 0);
                        var packet = client.Receive(ref remote);
                        try
                        {
                            ReadAnswers(packet, answers);
                        }
                        catch (Exception)
                        {
                            // A malformed packet is ignored; what it added before the fault stays.
                        }
                    }
                }
            }

            // Only instances that have both an SRV record and an A record for its target are
            // reported; the rest are dropped.
            foreach (var instance in answers.TypeOfInstance)
            {
                KeyValuePair<string, int> service;
                IPAddress host;
                if (answers.Services.TryGetValue(instance.Key, out service) && answers.Hosts.TryGetValue(service.Key, out host)
                    && reported.Add(instance.Key))
                {
                    OnDiscoverDevice(new NetworkDevice(new DiscoverArgs
                    {
                        Name = instance.Key.Substring(0, instance.Key.Length - instance.Value.Length - 1),
                        RemoteEP = new IPEndPoint(host, service.Value),
                        SourceIf = networkInterface
                    }));
                }
            }
        }

        private static byte[] Query(List<KeyValuePair<string, ushort>> questions)
        {
            // A 12-byte header: ID 0, flags 0 for a standard query, the question count big-endian
            // at bytes 4 and 5, and zero answer, authority and additional counts.
            var packet = new List<byte> { 0, 0, 0, 0, (byte)(questions.Count >> 8), (byte)questions.Count, 0, 0, 0, 0, 0, 0 };
            foreach (var question in questions)
            {
                // Each dot-separated label is written as a length byte followed by its bytes, e.g.
                // "_services._dns-sd._udp.local" becomes 9 "_services", 7 "_dns-sd", 4 "_udp", 5
                // "local".
                foreach (var label in question.Key.Split('.'))
                {
                    var bytes = Encoding.UTF8.GetBytes(label);
                    packet.Add((byte)bytes.Length);
                    packet.AddRange(bytes);
                }
                // The zero byte ends the name. Then come QTYPE big-endian and QCLASS 1, the
                // Internet class.
                packet.AddRange(new byte[] { 0, (byte)(question.Value >> 8), (byte)question.Value, 0, 1 });
            }
            return packet.ToArray();
        }

        private static int ReadUInt16(byte[] packet, int offset)
        {
            // Big-endian, as DNS stores it, e.g. bytes 0x14 0xE9 give 5353.
            return (packet[offset] << 8) | packet[offset + 1];
        }

        /// <summary>
        /// Reads a name at offset and moves offset past it; compression pointers are followed, at
        /// most 16 of them, so a pointer loop cannot hang the reader.
        /// </summary>
        private static string ReadName(byte[] packet, ref int offset)
        {
            var labels = new List<string>();
            var position = offset;
            var jumps = 0;
            while (packet[position] != 0)
            {
                // A byte with both top bits set starts a two-byte pointer. The low 14 bits give an
                // offset from the start of the packet.
                if ((packet[position] & 0xC0) == 0xC0)
                {
                    if (jumps++ == 0)
                    {
                        // Only the first pointer moves the caller's offset, to just past its two
                        // bytes. The rest of the name lives elsewhere in the packet.
                        offset = position + 2;
                    }
                    if (jumps > 16)
                    {
                        throw new FormatException("Name compression loop.");
                    }
                    position = ReadUInt16(packet, position) & 0x3FFF;
                    continue;
                }
                labels.Add(Encoding.UTF8.GetString(packet, position + 1, packet[position]));
                position += packet[position] + 1;
            }
            if (jumps == 0)
            {
                // Without a pointer, offset moves just past the zero terminator, e.g.
                // "\x05local\x00" starting at 12 leaves offset at 19.
                offset = position + 1;
            }
            return string.Join(".", labels);
        }

        private static void ReadAnswers(byte[] packet, Answers answers)
        {
            // Records start after the 12-byte header.
            var offset = 12;
            for (var i = ReadUInt16(packet, 4); i > 0; i--)
            {
                ReadName(packet, ref offset);
                // Skips the question's type and class, two bytes each.
                offset += 4;
            }
            // Answer, authority and additional records are all read the same way, so a useful
            // record counts in any section.
            for (var i = ReadUInt16(packet, 6) + ReadUInt16(packet, 8) + ReadUInt16(packet, 10); i > 0; i--)
            {
                var name = ReadName(packet, ref offset);
                var type = ReadUInt16(packet, offset);
                // After the owner name come type, class, TTL and RDLENGTH; the data starts 10
                // bytes in, and RDLENGTH sits 8 bytes in.
                var data = offset + 10;
                // Offset moves to the next record before the data is parsed. Record types that are
                // not handled are skipped this way.
                offset = data + ReadUInt16(packet, offset + 8);
                if (offset > packet.Length)
                {
                    throw new FormatException("Record runs past the packet.");
                }
                switch (type)
                {
                    // A PTR owned by the root service-types name points to a service type.
                    case TypePtr when name.Equals(ServiceTypes, StringComparison.OrdinalIgnoreCase):
                        answers.Types.Add(ReadName(packet, ref data));
                        break;
                    case TypePtr:
                        var instance = ReadName(packet, ref data);
                        // Any other PTR is owned by a type and points to an instance. It is stored
                        // only if the instance ends in "." plus that type, which the name
                        // derivation in Discover relies on.
                        if (instance.EndsWith("." + name, StringComparison.OrdinalIgnoreCase))
                        {
                            answers.TypeOfInstance[instance] = name;
                        }
                        break;
                    case TypeSrv:
                        // SRV data is priority, weight, port and then the target name, so the port
                        // is at data + 4 and the target at data + 6.
                        var port = ReadUInt16(packet, data + 4);
                        data += 6;
                        answers.Services[name] = new KeyValuePair<string, int>(ReadName(packet, ref data), port);
                        break;
                    // Only A records with exactly four data bytes are read; others are skipped.
                    case TypeA when offset - data == 4:
                        answers.Hosts[name] = new IPAddress(new[] { packet[data], packet[data + 1], packet[data + 2], packet[data + 3] });
                        break;
                }
            }
        }
    }
}
