/*
 * Modifier bits give the left and right keys separate bits, so they combine by OR; None is 0.
 */
namespace BRIRONO.DormeRo.Client.Platform.Shared.UserInput.Keyboard
{
    internal enum KeyMod : uint
    {
        None = 0x0000,
        CtrlL = 0x0001,
        CtrlR = 0x0002,
        AltL = 0x0004,
        AltR = 0x0008,
        WinL = 0x0010,
        WinR = 0x0020,
        ShiftL = 0x0040,
        ShiftR = 0x0080,
    }
}
