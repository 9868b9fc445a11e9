/*
 * Holds the licensing codes: result codes, product type identifiers and lease reset reasons. Every
 * member has an explicit number, so reordering members leaves the values unchanged.
 */
using BRIRONO.DormeRo.Client.Platform.Shared.LicenseServer;
using System.ComponentModel;

namespace BRIRONO.DormeRo.Licensing
{
    /// <summary>
    /// result codes are valid responses, not errors
    /// </summary>
    internal enum RESULTCODES
    {
        /// <summary>
        /// EXCEPTION is the only negative code; the other codes run from 0 to 9 with no gaps.
        /// </summary>
        EXCEPTION = -1,
        SUCCESS = 0,
        INVALIDCMD = 1,
        INVALIDPID = 2,
        OUTOFLEASES = 3,
        INVALIDLID = 4,
        SVCNOTRUNNING = 5,
        UNAUTHORIZED = 6,
        INSECURE = 7,
        CMDFAILED = 8,
        BANNED = 9
    }

    /// <summary>
    /// Product values fall into bands: 0 to 4 for the classic Windows products, 100 to 103 for
    /// Android, and 200 to 203 for the other Windows line. No member uses 102 or 202. The
    /// Description text supplies the display name.
    /// </summary>
    internal enum LicenseServerProductTypes
    {
        [Description("KioWare Classic Browser for Windows")]
        KioWareBrowserWindows = 4,
        [Description("KioWare Classic Lite for Windows")]
        KioWareLiteWindows = 0,
        [Description("KioWare Classic Basic for Windows")]
        KioWareBasicWindows = 1,
        [Description("KioWare Classic Remote Monitoring for Windows")]
        KioWareRemoteMonWindows = 2,
        [Description("KioWare Classic Full for Windows")]
        KiowareFullWindows = 3,

        [Description("KioWare Lite for Android")]
        KioWareLiteAndroid = 100,
        [Description("KioWare Basic for Android")]
        KioWareBasicAndroid = 101,
        [Description("KioWare Full for Android")]
        KioWareFullAndroid= 103,

        [Description("KioWare Lite for Windows")]
        KioWarePlatLiteWindows = 200,
        [Description("KioWare Basic for Windows")]
        KioWarePlatBasicWindows = 201,
        [Description("KioWare Full for Windows")]
        KioWarePlatFullWindows = 203,
    }

    /// <summary>
    /// Reset reasons for lease 
    /// </summary>
    internal enum LeaseResetReason : byte
    {
        /// <summary>
        /// The byte base type limits reasons to 0 to 255. Unspecified is the only member without a
        /// Description, and the other reasons step by 10.
        /// </summary>
        Unspecified = 0,
        [Description("Duplicate Leases Exist")]
        Duplicate = 10,
        [Description("Reclaim From Undesired Unit")]
        RogueUnit = 20,
        [Description("Reclaim From Dead Unit")]
        Reclaim = 30,
    }
}
