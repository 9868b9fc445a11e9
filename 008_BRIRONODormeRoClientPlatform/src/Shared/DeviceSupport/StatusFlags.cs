using System;
using System.Printing;
using System.Windows;
using System.ServiceModel;

namespace BRIRONO.DormeRo.Client.Platform.Shared.DeviceSupport
{
    /// <summary>
    /// This enumeration contains flags to allow us to quickly and easily
    /// inspect the printer status to see if there are any errors.
    /// </summary>
    [Flags]
    internal enum StatusFlags
    {
        /// <summary>
        /// Tells us when the printer status returns okay.
        /// </summary>
        [StatusIsOk]
        Ok                      = 0x0000,
        /// <summary>
        /// The printer is offline, so we have an error.
        /// </summary>
        OffLine                 = 0x0001,
        /// <summary>
        /// A cover is open, so we have an error.
        /// </summary>
        CoverOpen               = 0x0002,
        /// <summary>
        /// There is low paper, which may or may not be an error.
        /// We currently treat it as an error, however, we may
        /// find in the future that this is reported too often
        /// and we may have to stop treating this as an error.
        /// </summary>
        LowPaper                = 0x0004,
        /// <summary>
        /// We have run out of paper and we have an error.
        /// </summary>
        OutOfPaper              = 0x0008,
        /// <summary>
        /// We have a status that might be reporting a condition
        /// that is not erroneous, but it isn't normal.  Typically
        /// low paper goes in here anyway.
        /// 
        /// Note that this value is not currently used, but it is
        /// needed in order to define our enumeration.
        /// 
        /// Any binary or logical operations with this with one of the
        /// errors will yield the expected result, except for we won't get
        /// a "ready" return value.
        /// </summary>
        NoRecoverError          = 0x0010,
        /// <summary>
        /// We have a recoverable error, but an error nonetheless. 
        /// 
        /// We must call an administrator to clear this error before KioWare
        /// will start to operate okay again. 
        /// </summary>
        RecoverError            = 0x0020,
        /// <summary>
        /// The port COM1 serial settings are wrong, so we have an error.
        /// 
        /// We must call an administrator to clear this error before KioWare
        /// will start to operate okay again. 
        /// </summary>
        SerialSettingsError     = 0x0040,
        /// <summary>
        /// We could not query the status due to an error.  We do not know
        /// the error that occurred.
        /// </summary>
        SendStatusQueryFailed   = 0x0080,
        /// <summary>
        /// We could not query the status after sending a query.  So, something
        /// with the response of the status is wrong, that cannot be deciphered
        /// and this is an error.
        /// </summary>
        ReadStatusQueryFailed   = 0x0100,
        /// <summary>
        /// Ok is zero, so a status is error-free only when no bit is set. Testing HasFlag(Ok) is
        /// always true and does not show that.
        /// </summary>
        PaperJam                = 0x0200,
        /// <summary>
        /// Busy carries StatusIsOk, which marks it the same way as Ok even though it is a set bit.
        /// </summary>
        [StatusIsOk]
        Busy                    = 0x0400,
        /// <summary>
        /// Flags are single bits from 0x0001 to 0x1000, so a combination fits in the low 13 bits.
        /// For example, OutOfPaper plus CoverOpen is 0x000A.
        /// </summary>
        MonitorOutOfRange       = 0x0800,
        Full                    = 0x1000
    }
}
