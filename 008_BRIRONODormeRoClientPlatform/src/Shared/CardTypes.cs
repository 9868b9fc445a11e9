/*
 * Card brand flags, each a distinct bit, so brands combine, e.g. MasterCard|VISA = 0x3.
 */
using System;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    [Flags, Serializable]
    enum CardTypes
    {
        MasterCard = 0x1,
        VISA = 0x2,
        Amex = 0x4,
        DinersClub = 0x8,
        enRoute = 0x10,
        Discover = 0x20,
        JCB = 0x40,
        Unknown = 0x80
    }
}
