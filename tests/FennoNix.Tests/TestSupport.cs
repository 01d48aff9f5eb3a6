using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

// The tests share the mesh port and the settings folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FennoNix.Tests
{
    // Every test runs on the free tier with its own settings folder, and the mesh stays on this machine.
    internal static class TestEnvironment
    {
        static TestEnvironment()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "fennonix-tests-" + Process.GetCurrentProcess().Id));
            Environment.SetEnvironmentVariable("FENNONIX_BROADCAST", "127.255.255.255");
        }

        /// <summary>
        /// Deletes the saved settings and licence, then saves these settings.
        /// </summary>
        public static Config Reset(string order = "", int edgeSensitivity = 0)
        {
            if (Directory.Exists(Config.Folder)) Directory.Delete(Config.Folder, true);
            Config config = new Config { RoomId = "TEST-ROOM", AccessCode = "code", TopologyOrder = order, EdgeSensitivity = edgeSensitivity };
            config.Save();
            return config;
        }

        /// <summary>
        /// Runs call while a timer clicks the button with that text in any open window.
        /// </summary>
        public static T Answer<T>(string buttonText, Func<T> call)
        {
            using (Timer clicker = new Timer { Interval = 200 })
            {
                clicker.Tick += (s, e) =>
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                        Find<Button>(form).ForEach(button => { if (button.Text == buttonText) button.PerformClick(); });
                };
                clicker.Start();
                return call();
            }
        }

        public static List<T> Find<T>(Control parent) where T : Control
        {
            List<T> found = new List<T>();
            foreach (Control child in parent.Controls)
            {
                if (child is T) found.Add((T)child);
                found.AddRange(Find<T>(child));
            }
            return found;
        }

        /// <summary>
        /// Pumps window messages until the condition holds or 3 s pass.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 3000)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            return condition();
        }
    }

    /// <summary>
    /// Another PC of the mesh, on its own loopback address, talking to the mesh on 127.0.0.1.
    /// </summary>
    internal sealed class FakePeer : IDisposable
    {
        private readonly UdpClient udp = new UdpClient();
        private readonly string name, roomId;
        private readonly byte[] key;

        public FakePeer(string name, string address, string roomId = "TEST-ROOM", string accessCode = "code")
        {
            this.name = name;
            this.roomId = roomId;
            key = FennoNixUdpMesh.DeriveKey(roomId, accessCode);
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Parse(address), FennoNixUdpMesh.Port));
            udp.Client.ReceiveTimeout = 3000;
        }

        public void Send(FlowPacketType type, byte[] payload)
        {
            byte[] packet = FennoNixUdpMesh.Seal(key, roomId, name, type, payload);
            udp.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, FennoNixUdpMesh.Port));
        }

        /// <summary>
        /// Sends heartbeats of an 800x600 screen until the mesh lists this peer.
        /// </summary>
        public void Join(FennoNixUdpMesh mesh)
        {
            Assert.True(TestEnvironment.WaitFor(() =>
            {
                Send(FlowPacketType.Heartbeat, FennoNixUdpMesh.Payload(800, 600));
                return mesh.GetPeers().ContainsKey(name);
            }));
        }

        /// <summary>
        /// The payload of the next packet of that type; none in 3 s fails the test.
        /// </summary>
        public byte[] Receive(FlowPacketType type)
        {
            while (true)
            {
                IPEndPoint from = null;
                byte[] data = udp.Receive(ref from);
                string sender;
                FlowPacketType received;
                byte[] payload;
                if (FennoNixUdpMesh.Open(key, roomId, data, out sender, out received, out payload) && received == type) return payload;
            }
        }

        public void Dispose()
        {
            udp.Close();
        }
    }
}
