/*
 * Checks that the mesh lists only peers that share both its room and its key, and that it keeps
 * the screen size each peer announces.
 */
using Xunit;

namespace FennoNix.Tests
{
    public class MeshTests
    {
        [Fact]
        public void Peers_AreFoundInTheSameRoomWithTheSameKey_Only()
        {
            TestEnvironment.Reset();
            using (FennoNixUdpMesh mesh = new FennoNixUdpMesh())
            {
                mesh.Start("TEST-ROOM", "code");
                using (FakePeer otherRoom = new FakePeer("OTHER-ROOM", "127.0.0.3", "ROOM-2", "code"))
                using (FakePeer otherKey = new FakePeer("OTHER-KEY", "127.0.0.4", "TEST-ROOM", "other"))
                using (FakePeer peer = new FakePeer("TEST-PEER", "127.0.0.2"))
                {
                    // Heartbeats from the wrong room and from the wrong key both arrive before the
                    // real peer joins, yet neither sender appears in the list.
                    otherRoom.Send(FlowPacketType.Heartbeat, FennoNixUdpMesh.Payload(800, 600));
                    otherKey.Send(FlowPacketType.Heartbeat, FennoNixUdpMesh.Payload(800, 600));
                    peer.Join(mesh);
                }
                FlowPeer found = Assert.Single(mesh.GetPeers().Values);
                // The listed peer keeps the 800 by 600 screen size it announced.
                Assert.Equal(new[] { "TEST-PEER", "800", "600" }, new[] { found.Name, found.ScreenWidth.ToString(), found.ScreenHeight.ToString() });
            }
        }
    }
}
