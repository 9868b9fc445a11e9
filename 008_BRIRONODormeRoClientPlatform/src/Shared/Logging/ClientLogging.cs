/*
 * LogType members are single bits, so All, their OR, equals 0x000F.
 */
namespace BRIRONO.DormeRo.Client.Platform.Shared.Logging
{
    internal enum LogCategory { Normal = 1001, NoUrgent = 1002 };
    internal enum LogType { Info = 0x0001, Warn = 0x0002, Err = 0x0004, Diag = 0x0008, All = Info | Warn | Err | Diag };
}
