/*
 * Drives FennoNixEngine through its input handlers, using a real mesh with one FakePeer joined.
 * Each test checks the packets the peer receives and the target and lock events the engine raises.
 * Before StartEngine, each test sets the saved PC order and edge sensitivity with
 * TestEnvironment.Reset. A handler returns true when the engine keeps the input for the remote PC
 * and false when it lets the input act on this PC.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FennoNix.Tests
{
    public class EngineTests : IDisposable
    {
        /// <summary>
        /// Win32 message codes for key down, key up and left button down, and the virtual key of
        /// left Ctrl.
        /// </summary>
        private const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_LBUTTONDOWN = 0x201, VK_LCONTROL = 0xA2;
        private readonly FennoNixUdpMesh mesh = new FennoNixUdpMesh();
        private readonly FakePeer peer;
        private readonly FennoNixEngine engine;
        private readonly List<string> targets = new List<string>();
        private readonly Size screen = Screen.PrimaryScreen.Bounds.Size;

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own mesh in the FakePeer's
        /// room and key. The peer joins before the engine is created.
        /// </summary>
        public EngineTests()
        {
            mesh.Start("TEST-ROOM", "code");
            peer = new FakePeer("TEST-PEER", "127.0.0.2");
            peer.Join(mesh);
            engine = new FennoNixEngine(mesh);
            // Records each change of the controlling target; null means control is back on this
            // PC.
            engine.OnActiveTargetChanged += name => targets.Add(name);
        }

        public void Dispose()
        {
            // The engine is built on the mesh, so it is disposed before it.
            engine.Dispose();
            peer.Dispose();
            mesh.Dispose();
        }

        private void StartEngine()
        {
            // Without a synchronization context the events are raised at once on the calling thread.
            SynchronizationContext.SetSynchronizationContext(null);
            engine.Start();
        }

        private bool Move(int x, int y)
        {
            return engine.HandleMouse(FennoNixEngine.WM_MOUSEMOVE, new Point(x, y), 0);
        }

        private static int[] Ints(byte[] payload)
        {
            // Reads the first 32-bit integer of a payload, and the second if there is one. A
            // payload of (0, 300) gives {0, 300}; a 4-byte payload gives {value, 0}.
            return new[] { BitConverter.ToInt32(payload, 0), payload.Length > 4 ? BitConverter.ToInt32(payload, 4) : 0 };
        }

        [Fact]
        public void RightBorder_PassesControlToTheNextPc_AndCrossingBackReturnsIt()
        {
            // This PC comes first in the order, so TEST-PEER lies beyond its right border.
            TestEnvironment.Reset(Environment.MachineName + ",TEST-PEER");
            StartEngine();
            Point park = new Point(screen.Width / 2, screen.Height / 2);

            Assert.False(Move(screen.Width - 1, screen.Height / 2));
            // The peer takes focus with its cursor at its left edge, x 0, and at y 300, half of
            // its 600-pixel height, because the cursor left this screen at half its height.
            Assert.Equal(new[] { 0, 300 }, Ints(peer.Receive(FlowPacketType.SwitchFocus)));
            // While remote, moves are measured from the parked centre: 30 right and 10 down turn
            // the peer's (0, 300) into (30, 310).
            Assert.True(Move(park.X + 30, park.Y + 10));
            Assert.Equal(new[] { 30, 310 }, Ints(peer.Receive(FlowPacketType.MouseMove)));
            Assert.True(engine.HandleMouse(WM_LBUTTONDOWN, park, 0));
            Assert.Equal((byte)FlowMouseButton.Left, peer.Receive(FlowPacketType.MouseDown)[0]);
            Assert.True(engine.HandleKey(WM_KEYDOWN, 'A'));
            Assert.Equal('A', Ints(peer.Receive(FlowPacketType.KeyDown))[0]);

            // Back over the peer's left border: control and the cursor come home, at the right border.
            Assert.False(Move(park.X - 31, park.Y));
            // Moving 31 left from x 30 reaches -1, past the peer's left edge, so control returns
            // and the target becomes null.
            Assert.Equal(new[] { "TEST-PEER", null }, targets);
            // The cursor reappears one pixel inside the border column, Width - 1, that started the
            // crossing.
            Assert.True(TestEnvironment.WaitFor(() => Cursor.Position.X == screen.Width - 2));
            Assert.False(engine.HandleKey(WM_KEYDOWN, 'A'));
        }

        [Fact]
        public void BorderDelayAndLock_HoldControlOnThisPc()
        {
            TestEnvironment.Reset(Environment.MachineName + ",TEST-PEER", 2);
            StartEngine();

            Move(screen.Width - 1, 100);
            Thread.Sleep(100);
            // At sensitivity 2, two border hits 100 ms apart do not cross.
            Move(screen.Width - 1, 101);
            Assert.Empty(targets);

            engine.ToggleLock();
            Thread.Sleep(100);
            // While the lock is on, a border hit does not cross.
            Move(screen.Width - 1, 102);
            Assert.Empty(targets);

            engine.ToggleLock();
            // Right after unlocking, this hit follows the previous one with no pause, and control
            // passes to TEST-PEER.
            Move(screen.Width - 1, 103);
            Assert.Equal(new[] { "TEST-PEER" }, targets);
        }

        [Fact]
        public void CtrlDoubleTap_TogglesTheLock_AndTellsThePeers()
        {
            TestEnvironment.Reset();
            StartEngine();
            List<bool> locks = new List<bool>();
            engine.OnLockChanged += locked => locks.Add(locked);

            using (FakePeer listener = new FakePeer("LISTENER", "127.255.255.255"))
            {
                // Ctrl, then another key, then Ctrl is no double tap.
                foreach (int vk in new[] { VK_LCONTROL, 'C', VK_LCONTROL, VK_LCONTROL })
                {
                    engine.HandleKey(WM_KEYDOWN, vk);
                    engine.HandleKey(WM_KEYUP, vk);
                }
                // Only the last two Ctrl taps come in a row, so they form the one double tap and
                // the lock turns on once.
                Assert.Equal(new[] { true }, locks);
                Assert.True(engine.IsLocked);
                // The first byte of the LockToggle payload is 1 for locked.
                Assert.Equal(1, listener.Receive(FlowPacketType.LockToggle)[0]);
            }
        }

        [Fact]
        public void PacketsFromTheControllingPc_ArePlayedHere()
        {
            TestEnvironment.Reset();
            StartEngine();

            // Once the peer hands focus to this PC, its MouseMove packets set the cursor to the
            // absolute point they carry.
            peer.Send(FlowPacketType.SwitchFocus, FennoNixUdpMesh.Payload(0, 40));
            peer.Send(FlowPacketType.MouseMove, FennoNixUdpMesh.Payload(120, 45));
            Assert.True(TestEnvironment.WaitFor(() => Cursor.Position == new Point(120, 45)));

            peer.Send(FlowPacketType.LockToggle, new byte[] { 1 });
            Assert.True(TestEnvironment.WaitFor(() => engine.IsLocked));
        }

        [Fact]
        public void FreeTier_LinksThisPcWithOnePeerOnly()
        {
            // Three PCs are ordered, but with no licence MaxPeers is 1, so only TEST-PEER can be
            // reached.
            TestEnvironment.Reset(Environment.MachineName + ",TEST-PEER,SECOND-PEER");
            using (FakePeer second = new FakePeer("SECOND-PEER", "127.0.0.3"))
            {
                second.Join(mesh);
                StartEngine();
                Move(screen.Width - 1, 0);
                peer.Receive(FlowPacketType.SwitchFocus);

                // Past the right border of the first peer: no PC there on the free tier.
                Move(screen.Width / 2 + 1000, screen.Height / 2);
                // Moving 1000 right from the peer's left edge would pass its 800-pixel width, so
                // the cursor stops at 799 and control never reaches SECOND-PEER.
                Assert.Equal(799, Ints(peer.Receive(FlowPacketType.MouseMove))[0]);
                Assert.Equal(new[] { "TEST-PEER" }, targets);
            }
        }
    }
}
