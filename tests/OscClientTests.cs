/*
 * Sends two OSC messages through OscClient to a UDP socket on a free loopback port and compares
 * each datagram with the exact expected bytes.
 */
using System.Net;
using System.Net.Sockets;
using MiveRia;
using Xunit;

namespace MiveRia.Tests
{
    public class OscClientTests
    {
        private static byte[] Receive(UdpClient server)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            return server.Receive(ref from);
        }

        [Fact]
        public void SendsOscMessagesToHostAndPort()
        {
            using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            server.Client.ReceiveTimeout = 5000;
            int port = ((IPEndPoint)server.Client.LocalEndPoint!).Port;

            var client = OscClient.GetOrCreate("127.0.0.1", port);
            Assert.Same(client, OscClient.GetOrCreate("127.0.0.1", port));

            client.Send("/a");
            // An argument-less message still carries the type tag ",", and each string is
            // zero-terminated and padded to 4 bytes.
            Assert.Equal(new byte[] { (byte)'/', (byte)'a', 0, 0, (byte)',', 0, 0, 0 }, Receive(server));

            // "/abc" needs a terminating zero, so it takes 8 bytes; the int and float follow as
            // big-endian 4-byte values, 1.5f being 0x3FC00000.
            client.Send("/abc", "hi", 5, 1.5f);
            Assert.Equal(new byte[]
            {
                (byte)'/', (byte)'a', (byte)'b', (byte)'c', 0, 0, 0, 0,
                (byte)',', (byte)'s', (byte)'i', (byte)'f', 0, 0, 0, 0,
                (byte)'h', (byte)'i', 0, 0,
                0, 0, 0, 5,
                0x3F, 0xC0, 0, 0
            }, Receive(server));
        }
    }
}
