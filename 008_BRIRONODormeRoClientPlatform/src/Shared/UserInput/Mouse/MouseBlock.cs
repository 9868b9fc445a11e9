/*
 * Holds two distinct bit values; no member equals 0.
 */
using System.Windows;

namespace BRIRONO.DormeRo.Client.Platform.Shared.UserInput.Mouse
{
    internal enum MouseBlock : uint
    {
        DisableClickExit = 0x0001,
        Right = 0x0002
    }
}
