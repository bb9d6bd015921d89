/*
 * Tests Bonjour discovery by answering mDNS queries on the one multicast interface with a
 * hand-built DNS response. Answer assembles the packet from Name and Record. Respond loops on a
 * UDP socket bound to port 5353, sending a truncated copy and then a full copy for each query.
 * With no responder, nothing must be found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Brimeto.Zenlelix.IO.Win32;
using Xunit;

namespace Brimeto.Zenlelix.IO.Tests
{
    /// <summary>
    /// Runs inside the run's own network namespace, whose one multicast-capable interface carries
    /// both the queries and a responder that answers as a Bonjour device would.
    /// </summary>
    public class NetworkTest : HardwareTest
    {
        /// <summary>
        /// Single throws unless exactly one interface is up and multicast-capable.
        /// </summary>
        private static readonly NetworkInterface Multicast = NetworkInterface.GetAllNetworkInterfaces()
            .Single(n => n.OperationalStatus == OperationalStatus.Up && n.SupportsMulticast);

        /// <summary>
        /// That interface must also carry exactly one IPv4 address.
        /// </summary>
        private static readonly IPAddress Address = Multicast.GetIPProperties().UnicastAddresses
            .Single(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address;

        private static IEnumerable<byte> Name(string name)
        {
            // DNS name encoding: each label is prefixed by its length, then a zero byte ends the
            // name. For example, one.local becomes 3 o n e 5 l o c a l 0.
            return name.Split('.').SelectMany(label => new[] { (byte)label.Length }.Concat(Encoding.UTF8.GetBytes(label))).Concat(new byte[] { 0 });
        }

        private static IEnumerable<byte> Record(string name, int type, byte[] data)
        {
            // Type in two bytes, class 1 (IN), a TTL of 120 seconds in four bytes, then a two-byte
            // data length. The high byte of that length is always 0, so data must stay under 256
            // bytes.
            return Name(name).Concat(new byte[] { 0, (byte)type, 0, 1, 0, 0, 0, 120, 0, (byte)data.Length }).Concat(data);
        }

        private static byte[] Answer()
        {
            // PTR records (12) lead from the service list to _ipp._tcp and on to two instances.
            // SRV records (33) give priority 0, weight 0, a port and a target. A records (1) give
            // IPv4 addresses.
            var records = new[]
            {
                Record("_services._dns-sd._udp.local", 12, Name("_ipp._tcp.local").ToArray()),
                Record("_ipp._tcp.local", 12, Name("Printer One._ipp._tcp.local").ToArray()),
                Record("_ipp._tcp.local", 12, Name("Printer Two._ipp._tcp.local").ToArray()),
                Record("Printer One._ipp._tcp.local", 33, new byte[] { 0, 0, 0, 0, 2, 119 }.Concat(Name("one.local")).ToArray()),
                Record("Printer Two._ipp._tcp.local", 33, new byte[] { 0, 0, 0, 0, 31, 144 }.Concat(Name("two.local")).ToArray()),
                Record("one.local", 1, Address.GetAddressBytes()),
                Record("two.local", 1, new byte[] { 127, 0, 0, 2 })
            };
            // Header: ID 0, flags 0x84 0x00 for an authoritative response, no questions, and
            // records.Length answers in a single byte. There are no authority or additional
            // records.
            return new byte[] { 0, 0, 0x84, 0, 0, 0, 0, (byte)records.Length, 0, 0, 0, 0 }.Concat(records.SelectMany(r => r)).ToArray();
        }

        /// <summary>
        /// Answers every query, first with a packet cut short, then with the whole answer.
        /// </summary>
        private static Task Respond(UdpClient responder)
        {
            return Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        var querier = new IPEndPoint(IPAddress.Any, 0);
                        responder.Receive(ref querier);
                        var answer = Answer();
                        // The first send drops the last 20 bytes, so discovery must get past a
                        // broken packet and use the full one that follows.
                        responder.Send(answer, answer.Length - 20, querier);
                        responder.Send(answer, answer.Length, querier);
                    }
                }
                catch (Exception)
                {
                    // The test closed the responder.
                }
            });
        }

        [Fact]
        public void BonjourInstancesAreReportedWithEndpointAndInterface()
        {
            using (var responder = new UdpClient())
            {
                // ReuseAddress lets another socket on this host bind port 5353 as well.
                responder.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                responder.Client.Bind(new IPEndPoint(IPAddress.Any, 5353));
                responder.JoinMulticastGroup(IPAddress.Parse("224.0.0.251"), Address);
                // Not awaited; the loop ends when disposing the client makes Receive throw.
                Respond(responder);

                var devices = Discover(new NetworkProvider()).OrderBy(d => d.Name).ToList();

                Assert.Equal(new[] { "Printer One", "Printer Two" }, devices.Select(d => d.Name));
                Assert.Equal(new IPEndPoint(Address, 631), devices[0].RemoteEP);
                Assert.Equal(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 8080), devices[1].RemoteEP);
                Assert.All(devices, d => Assert.Equal(Multicast.Name, d.SourceIf.Name));
            }
        }

        [Fact]
        public void NoAnswerMeansNoDevice()
        {
            // No responder is bound here, so discovery must end empty.
            Assert.Empty(Discover(new NetworkProvider()));
        }
    }
}
