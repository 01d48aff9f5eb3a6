using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace FennoNix
{
    /// <summary>
    /// Low-level hooks watch this PC's input: held at a border with a machine on that side, the
    /// cursor passes there and input follows it until it crosses back. Input from a controlling PC
    /// is made here with SendInput; made input is flagged injected and passes the hooks untouched.
    /// </summary>
    public class FennoNixEngine : IDisposable
    {
        private static readonly int[] BorderDelaysMs = { 0, 50, 150 };
        private const int DoubleTapMs = 400;

        private readonly FennoNixUdpMesh mesh;
        private SynchronizationContext uiContext;
        // Kept in fields so the delegates are not collected while Windows holds them.
        private LowLevelProc mouseProc, keyboardProc;
        private IntPtr mouseHook, keyboardHook;

        private int borderDelayMs;
        private int maxPeers;
        private List<string> order = new List<string>();
        private Size hostSize;

        private int borderSide;
        private DateTime borderSince;
        // The peer being controlled; null while control is on this PC.
        private FlowPeer target;
        private Point virtualPos;
        private Point parkPoint;

        private bool ctrlDown;
        private DateTime lastCtrlTap = DateTime.MinValue;

        public bool IsLocked { get; private set; }

        /// <summary>
        /// The name of the peer now controlled, or null when control is back on this PC.
        /// </summary>
        public event Action<string> OnActiveTargetChanged;
        public event Action<bool> OnLockChanged;

        public FennoNixEngine(FennoNixUdpMesh mesh)
        {
            this.mesh = mesh;
            mesh.OnPacket += HandlePacket;
        }

        /// <summary>
        /// Takes the saved delay and order and the licence's cap; called again by Save &amp; Apply.
        /// </summary>
        public void Start()
        {
            Config config = Config.Load();
            borderDelayMs = BorderDelaysMs[Math.Max(0, Math.Min(2, config.EdgeSensitivity))];
            order = ParseOrder(config.TopologyOrder);
            maxPeers = LicenseManager.GetCurrentLicense().MaxPeers;
            hostSize = Screen.PrimaryScreen.Bounds.Size;
            parkPoint = new Point(hostSize.Width / 2, hostSize.Height / 2);
            // Hooks and the mesh call from other threads; events are raised on the UI thread.
            uiContext = SynchronizationContext.Current;
            if (mouseHook != IntPtr.Zero) return;

            mouseProc = MouseHookProc;
            keyboardProc = KeyboardHookProc;
            IntPtr module = Marshal.GetHINSTANCE(typeof(FennoNixEngine).Module);
            mouseHook = SetWindowsHookEx(WH_MOUSE_LL, mouseProc, module, 0);
            keyboardHook = SetWindowsHookEx(WH_KEYBOARD_LL, keyboardProc, module, 0);
        }

        public void SetTopologyOrder(List<string> machines)
        {
            string joined = string.Join(",", machines);
            if (joined == string.Join(",", order)) return;
            order = new List<string>(machines);
            mesh.Broadcast(FlowPacketType.TopologySync, Encoding.UTF8.GetBytes(joined));
        }

        public void ToggleLock()
        {
            IsLocked = !IsLocked;
            Raise(OnLockChanged, IsLocked);
            mesh.Broadcast(FlowPacketType.LockToggle, new[] { (byte)(IsLocked ? 1 : 0) });
        }

        /// <summary>
        /// Handles one mouse event of this PC; true swallows it.
        /// </summary>
        internal bool HandleMouse(int message, Point pt, int mouseData)
        {
            if (target == null)
            {
                if (message != WM_MOUSEMOVE) return false;
                int side = pt.X <= 0 ? -1 : (pt.X >= hostSize.Width - 1 ? 1 : 0);
                if (side != borderSide) borderSince = DateTime.UtcNow;
                borderSide = side;
                if (side != 0 && !IsLocked && (DateTime.UtcNow - borderSince).TotalMilliseconds >= borderDelayMs)
                    Cross(Environment.MachineName, side, pt.Y, hostSize.Height);
                // The crossing move itself passes, so the cursor is parked after it.
                return false;
            }

            if (message == WM_MOUSEMOVE)
            {
                int x = virtualPos.X + pt.X - parkPoint.X;
                int y = Math.Max(0, Math.Min(target.ScreenHeight - 1, virtualPos.Y + pt.Y - parkPoint.Y));
                // Going home, this move passes, so the cursor is placed at the border after it.
                if ((x < 0 || x >= target.ScreenWidth) && !IsLocked && Cross(target.Name, x < 0 ? -1 : 1, y, target.ScreenHeight))
                    return target != null;
                virtualPos = new Point(Math.Max(0, Math.Min(target.ScreenWidth - 1, x)), y);
                mesh.Send(target, FlowPacketType.MouseMove, FennoNixUdpMesh.Payload(virtualPos.X, virtualPos.Y));
            }
            else if (message == WM_MOUSEWHEEL)
            {
                mesh.Send(target, FlowPacketType.MouseWheel, FennoNixUdpMesh.Payload(mouseData >> 16));
            }
            else
            {
                FlowMouseButton button;
                bool down = MouseButtonDowns.TryGetValue(message, out button);
                if (!down && !MouseButtonDowns.TryGetValue(message - 1, out button)) return true;
                // The high word of mouseData tells the X button: 1 or 2.
                if (button == FlowMouseButton.XButton1) button = (FlowMouseButton)((int)button + (mouseData >> 16) - 1);
                mesh.Send(target, down ? FlowPacketType.MouseDown : FlowPacketType.MouseUp, new[] { (byte)button });
            }
            return true;
        }

        /// <summary>
        /// True swallows the key. Two Ctrl taps within 400 ms, no key between, toggle the lock.
        /// </summary>
        internal bool HandleKey(int message, int vk)
        {
            bool down = message == WM_KEYDOWN || message == WM_SYSKEYDOWN;
            if (vk == VK_LCONTROL || vk == VK_RCONTROL)
            {
                // A held key repeats its key-down: only a press after a release is a tap.
                if (down && !ctrlDown)
                {
                    bool secondTap = (DateTime.UtcNow - lastCtrlTap).TotalMilliseconds <= DoubleTapMs;
                    lastCtrlTap = secondTap ? DateTime.MinValue : DateTime.UtcNow;
                    if (secondTap) ToggleLock();
                }
                ctrlDown = down;
            }
            else if (down) lastCtrlTap = DateTime.MinValue;

            if (target == null) return false;
            mesh.Send(target, down ? FlowPacketType.KeyDown : FlowPacketType.KeyUp, FennoNixUdpMesh.Payload(vk));
            return true;
        }

        /// <summary>
        /// Passes control from the machine named from to its neighbour on side (-1 left, 1 right),
        /// at the facing border with y scaled; false where the desk ends.
        /// </summary>
        private bool Cross(string from, int side, int y, int fromHeight)
        {
            Dictionary<string, FlowPeer> peers = mesh.GetPeers();
            List<string> desk = BuildDesk(peers);
            int at = desk.IndexOf(from);
            if (at >= 0 && (at + side < 0 || at + side >= desk.Count)) return false;
            // A controlled peer that has left the mesh gives control back home.
            string next = at < 0 ? Environment.MachineName : desk[at + side];

            if (next == Environment.MachineName)
            {
                target = null;
                // One pixel inside the border, so the cursor does not bounce straight back.
                MoveCursor(side > 0 ? 1 : hostSize.Width - 2, y * hostSize.Height / fromHeight);
                Raise(OnActiveTargetChanged, (string)null);
                return true;
            }

            if (target == null) MoveCursor(parkPoint.X, parkPoint.Y);
            target = peers[next];
            virtualPos = new Point(side > 0 ? 0 : target.ScreenWidth - 1, y * target.ScreenHeight / fromHeight);
            mesh.Send(target, FlowPacketType.SwitchFocus, FennoNixUdpMesh.Payload(virtualPos.X, virtualPos.Y));
            Raise(OnActiveTargetChanged, next);
            return true;
        }

        /// <summary>
        /// The order kept to this PC and live peers, as many as the licence allows. Like the
        /// window, names missing from the order go on the right.
        /// </summary>
        private List<string> BuildDesk(Dictionary<string, FlowPeer> peers)
        {
            List<string> all = new List<string>(order);
            all.Add(Environment.MachineName);
            all.AddRange(peers.Keys);
            List<string> desk = new List<string>();
            int linked = 0;
            foreach (string name in all)
            {
                if (desk.Contains(name)) continue;
                if (name == Environment.MachineName || (peers.ContainsKey(name) && linked++ < maxPeers)) desk.Add(name);
            }
            return desk;
        }

        private static List<string> ParseOrder(string text)
        {
            List<string> names = new List<string>();
            foreach (string name in (text ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                if (!names.Contains(name.Trim())) names.Add(name.Trim());
            return names;
        }

        private void HandlePacket(string sender, FlowPacketType type, byte[] payload)
        {
            switch (type)
            {
                case FlowPacketType.SwitchFocus:
                case FlowPacketType.MouseMove:
                    MoveCursor(BitConverter.ToInt32(payload, 0), BitConverter.ToInt32(payload, 4));
                    break;
                case FlowPacketType.MouseDown:
                case FlowPacketType.MouseUp:
                    int flags = MouseDownFlags[payload[0]] << (type == FlowPacketType.MouseUp ? 1 : 0);
                    SendMouse(flags, 0, 0, payload[0] >= (byte)FlowMouseButton.XButton1 ? payload[0] - 3 : 0);
                    break;
                case FlowPacketType.MouseWheel:
                    SendMouse(MOUSEEVENTF_WHEEL, 0, 0, BitConverter.ToInt32(payload, 0));
                    break;
                case FlowPacketType.KeyDown:
                case FlowPacketType.KeyUp:
                    INPUT key = new INPUT { type = INPUT_KEYBOARD };
                    key.u.ki = new KEYBDINPUT { wVk = (ushort)BitConverter.ToInt32(payload, 0), dwFlags = type == FlowPacketType.KeyUp ? KEYEVENTF_KEYUP : 0 };
                    SendInput(1, new[] { key }, Marshal.SizeOf(typeof(INPUT)));
                    break;
                case FlowPacketType.LockToggle:
                    IsLocked = payload[0] != 0;
                    Raise(OnLockChanged, IsLocked);
                    break;
                case FlowPacketType.TopologySync:
                    order = ParseOrder(Encoding.UTF8.GetString(payload));
                    break;
            }
        }

        private void MoveCursor(int x, int y)
        {
            SendMouse(MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE, x * 65535 / (hostSize.Width - 1), y * 65535 / (hostSize.Height - 1), 0);
        }

        private static void SendMouse(int flags, int dx, int dy, int data)
        {
            INPUT input = new INPUT { type = INPUT_MOUSE };
            input.u.mi = new MOUSEINPUT { dx = dx, dy = dy, mouseData = data, dwFlags = flags };
            SendInput(1, new[] { input }, Marshal.SizeOf(typeof(INPUT)));
        }

        private void Raise<T>(Action<T> handler, T value)
        {
            if (handler == null) return;
            if (uiContext != null) uiContext.Post(_ => handler(value), null);
            else handler(value);
        }

        private IntPtr MouseHookProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                MSLLHOOKSTRUCT info = (MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(MSLLHOOKSTRUCT));
                if ((info.flags & LLMHF_INJECTED) == 0 && HandleMouse((int)wParam, new Point(info.x, info.y), info.mouseData)) return (IntPtr)1;
            }
            return CallNextHookEx(mouseHook, nCode, wParam, lParam);
        }

        private IntPtr KeyboardHookProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                KBDLLHOOKSTRUCT info = (KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(KBDLLHOOKSTRUCT));
                if ((info.flags & LLKHF_INJECTED) == 0 && HandleKey((int)wParam, info.vkCode)) return (IntPtr)1;
            }
            return CallNextHookEx(keyboardHook, nCode, wParam, lParam);
        }

        public void Dispose()
        {
            mesh.OnPacket -= HandlePacket;
            if (mouseHook != IntPtr.Zero) UnhookWindowsHookEx(mouseHook);
            if (keyboardHook != IntPtr.Zero) UnhookWindowsHookEx(keyboardHook);
            mouseHook = keyboardHook = IntPtr.Zero;
        }

        // --- user32 ---
        private const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;
        private const int WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104;
        internal const int WM_MOUSEMOVE = 0x200, WM_MOUSEWHEEL = 0x20A;
        private const int LLMHF_INJECTED = 0x01, LLKHF_INJECTED = 0x10;
        private const int VK_LCONTROL = 0xA2, VK_RCONTROL = 0xA3;
        private const int INPUT_MOUSE = 0, INPUT_KEYBOARD = 1, KEYEVENTF_KEYUP = 0x2;
        private const int MOUSEEVENTF_MOVE = 0x1, MOUSEEVENTF_WHEEL = 0x800, MOUSEEVENTF_ABSOLUTE = 0x8000;

        // Each button's down message; its up message is the next one.
        private static readonly Dictionary<int, FlowMouseButton> MouseButtonDowns = new Dictionary<int, FlowMouseButton>
        {
            { 0x201, FlowMouseButton.Left }, { 0x204, FlowMouseButton.Right }, { 0x207, FlowMouseButton.Middle }, { 0x20B, FlowMouseButton.XButton1 }
        };

        // SendInput's down flag by FlowMouseButton; its up flag is the next bit.
        private static readonly int[] MouseDownFlags = { 0, 0x2, 0x8, 0x20, 0x80, 0x80 };

        private delegate IntPtr LowLevelProc(int nCode, IntPtr wParam, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        private struct MSLLHOOKSTRUCT { public int x, y, mouseData, flags, time; public IntPtr dwExtraInfo; }

        [StructLayout(LayoutKind.Sequential)]
        private struct KBDLLHOOKSTRUCT { public int vkCode, scanCode, flags, time; public IntPtr dwExtraInfo; }

        [StructLayout(LayoutKind.Sequential)]
        private struct MOUSEINPUT { public int dx, dy, mouseData, dwFlags, time; public IntPtr dwExtraInfo; }

        [StructLayout(LayoutKind.Sequential)]
        private struct KEYBDINPUT { public ushort wVk, wScan; public int dwFlags, time; public IntPtr dwExtraInfo; }

        [StructLayout(LayoutKind.Explicit)]
        private struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }

        [StructLayout(LayoutKind.Sequential)]
        private struct INPUT { public int type; public InputUnion u; }

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelProc proc, IntPtr hMod, uint threadId);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll")]
        private static extern uint SendInput(uint count, INPUT[] inputs, int size);
    }
}
