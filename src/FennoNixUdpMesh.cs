using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace FennoNix
{
    public class FlowPeer
    {
        public string Name { get; set; }
        public IPEndPoint EndPoint { get; set; }
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
        public DateTime LastSeen { get; set; }
    }

    /// <summary>
    /// LAN mesh on UDP 52815. Packets are AES-encrypted with a key from the room and access code,
    /// so only PCs with both the same understand each other. Each PC broadcasts its screen size
    /// every second; input goes to one peer by unicast.
    /// </summary>
    public class FennoNixUdpMesh : IDisposable
    {
        public const int Port = 52815;
        private static readonly TimeSpan PeerTimeout = TimeSpan.FromSeconds(4);

        private readonly Dictionary<string, FlowPeer> peers = new Dictionary<string, FlowPeer>();
        private UdpClient client;
        private System.Threading.Timer heartbeatTimer;
        private IPEndPoint broadcastEndPoint;
        private string roomId;
        private byte[] key;

        /// <summary>
        /// Raised on the receive thread for every packet of the room but heartbeats.
        /// </summary>
        public event Action<string, FlowPacketType, byte[]> OnPacket;

        /// <summary>
        /// Replaces any earlier socket; Save &amp; Apply calls it again with the new room and code.
        /// </summary>
        public void Start(string roomId, string accessCode)
        {
            Dispose();
            lock (peers) peers.Clear();
            this.roomId = roomId;
            key = DeriveKey(roomId, accessCode);
            broadcastEndPoint = new IPEndPoint(IPAddress.Parse(Environment.GetEnvironmentVariable("FENNONIX_BROADCAST") ?? "255.255.255.255"), Port);

            UdpClient udp = new UdpClient();
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.EnableBroadcast = true;
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
            client = udp;
            new Thread(() => ReceiveLoop(udp)) { IsBackground = true, Name = "FennoNix mesh" }.Start();

            Rectangle screen = Screen.PrimaryScreen.Bounds;
            byte[] size = Payload(screen.Width, screen.Height);
            heartbeatTimer = new System.Threading.Timer(_ => Broadcast(FlowPacketType.Heartbeat, size), null, 0, 1000);
        }

        /// <summary>
        /// Peers heard in the last few seconds, by machine name.
        /// </summary>
        public Dictionary<string, FlowPeer> GetPeers()
        {
            Dictionary<string, FlowPeer> live = new Dictionary<string, FlowPeer>();
            lock (peers)
            {
                foreach (FlowPeer peer in peers.Values)
                    if (DateTime.UtcNow - peer.LastSeen < PeerTimeout) live[peer.Name] = peer;
            }
            return live;
        }

        public void Send(FlowPeer peer, FlowPacketType type, byte[] payload)
        {
            SendTo(peer.EndPoint, type, payload);
        }

        public void Broadcast(FlowPacketType type, byte[] payload)
        {
            SendTo(broadcastEndPoint, type, payload);
        }

        private void SendTo(IPEndPoint endPoint, FlowPacketType type, byte[] payload)
        {
            UdpClient udp = client;
            if (udp == null) return;
            byte[] packet = Seal(key, roomId, Environment.MachineName, type, payload);
            try { udp.Send(packet, packet.Length, endPoint); }
            catch (Exception) { } // closed by a restart or no network: lost, as UDP may lose it anyway
        }

        private void ReceiveLoop(UdpClient udp)
        {
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try { data = udp.Receive(ref from); }
                catch (Exception) { if (client == udp) continue; return; }

                string sender;
                FlowPacketType type;
                byte[] payload;
                if (!Open(key, roomId, data, out sender, out type, out payload) || sender == Environment.MachineName) continue;

                if (type == FlowPacketType.Heartbeat)
                {
                    lock (peers)
                        peers[sender] = new FlowPeer { Name = sender, EndPoint = from, ScreenWidth = BitConverter.ToInt32(payload, 0), ScreenHeight = BitConverter.ToInt32(payload, 4), LastSeen = DateTime.UtcNow };
                }
                else if (OnPacket != null) OnPacket(sender, type, payload);
            }
        }

        internal static byte[] Payload(params int[] values)
        {
            byte[] payload = new byte[values.Length * 4];
            for (int i = 0; i < values.Length; i++) BitConverter.GetBytes(values[i]).CopyTo(payload, i * 4);
            return payload;
        }

        internal static byte[] DeriveKey(string roomId, string accessCode)
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(roomId + "\n" + accessCode));
        }

        /// <summary>
        /// A fresh IV, then the encrypted room, sender, type and payload.
        /// </summary>
        internal static byte[] Seal(byte[] key, string roomId, string sender, FlowPacketType type, byte[] payload)
        {
            MemoryStream plain = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(plain);
            writer.Write(roomId);
            writer.Write(sender);
            writer.Write((byte)type);
            writer.Write(payload.Length);
            writer.Write(payload);
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain.ToArray(), 0, (int)plain.Length);
                byte[] packet = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(packet, 0);
                cipher.CopyTo(packet, aes.IV.Length);
                return packet;
            }
        }

        /// <summary>
        /// False for a packet that does not decrypt with this key or names another room.
        /// </summary>
        internal static bool Open(byte[] key, string roomId, byte[] packet, out string sender, out FlowPacketType type, out byte[] payload)
        {
            sender = null;
            type = 0;
            payload = null;
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = key;
                    byte[] iv = new byte[16];
                    Buffer.BlockCopy(packet, 0, iv, 0, iv.Length);
                    aes.IV = iv;
                    BinaryReader reader = new BinaryReader(new MemoryStream(aes.CreateDecryptor().TransformFinalBlock(packet, 16, packet.Length - 16)));
                    if (reader.ReadString() != roomId) return false;
                    sender = reader.ReadString();
                    type = (FlowPacketType)reader.ReadByte();
                    payload = reader.ReadBytes(reader.ReadInt32());
                    return true;
                }
            }
            catch (Exception) { return false; }
        }

        public void Dispose()
        {
            if (heartbeatTimer != null) heartbeatTimer.Dispose();
            heartbeatTimer = null;
            // Cleared before closing, so the receive loop of this socket knows it is done.
            UdpClient udp = client;
            client = null;
            if (udp != null) udp.Close();
        }
    }
}
