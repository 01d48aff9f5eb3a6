/*
 * Byte codes tag each packet. Input events use 0x01 to 0x06, control messages start at 0x10, and
 * the button codes name five mouse buttons.
 */
namespace FennoNix
{
    public enum FlowPacketType : byte
    {
        MouseMove = 0x01,
        MouseDown = 0x02,
        MouseUp = 0x03,
        MouseWheel = 0x04,
        KeyDown = 0x05,
        KeyUp = 0x06,
        SwitchFocus = 0x10,
        Heartbeat = 0x11,
        LockToggle = 0x12,
        TopologySync = 0x13
    }

    public enum FlowMouseButton : byte
    {
        Left = 0x01,
        Right = 0x02,
        Middle = 0x03,
        XButton1 = 0x04,
        XButton2 = 0x05
    }
}
