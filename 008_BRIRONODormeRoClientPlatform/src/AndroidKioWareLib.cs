using System;
using System.Text;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace BRIRONO.DormeRo.Client.Platform
{
    /// <summary>
    /// Static wrapper over the native licence library; each call turns a non-zero ErrCode into an
    /// exception.
    /// </summary>
    internal class AndroidDormeRoLib
    {
        #region Private DLL Imports

        #region GetVersionedSysCode

        /// <summary>
        /// The caller supplies a 10-byte buffer; the native side fills it with a 9-character code
        /// and a terminator.
        /// </summary>
        [DllImport(@"AndroidKioWareLib.dll")]
        private static extern ErrCode GetVersionedSysCode(byte[] szRet10, int iVer, byte[] machineId6);

        #endregion GetVersionedSysCode

        #region SplitVersionedSysCode

        /// <summary>
        /// The caller supplies a 4-byte buffer that receives a 3-character code and a terminator.
        /// </summary>
        [DllImport(@"AndroidKioWareLib.dll")]
        private static extern ErrCode SplitVersionedSysCode(string szVerSys, byte[] szSysRet4, out int piVerRet);

        #endregion SplitVersionedSysCode

        #region ValidateShortLicenseSz

        /// <summary>
        /// The company name is passed as null-terminated UTF-8 bytes, built by ToUni8.
        /// </summary>
        [DllImport(@"AndroidKioWareLib.dll")]
        private static extern ErrCode ValidateShortLicenseSz(string szLicense, byte[] machineIdArr, UInt32 machineIdArrSize, UInt32 uVersion, UInt32 uType, UInt32 uModel, byte[] szCompanyName);

        #endregion ValidateShortLicenseSz

        #region GetLicenseProperties

        [DllImport(@"AndroidKioWareLib.dll")]
        private static extern ErrCode GetLicenseProperties(string szLicense, ref UInt32 puYear, ref UInt32 puMonth, ref UInt32 puDay);

        #endregion GetLicenseProperties


        #endregion Private DLL Imports

        /// <summary>
        /// Shared by all threads and overwritten by every wrapped call, so a read reflects
        /// whichever call ran last.
        /// </summary>
        private static ErrCode _lastErr = ErrCode.ErrNone;
        private static object _lockObj = new object();

        internal static ErrCode GetLastErrCode() { return _lastErr; }
        #region Public DLL Imports

        internal static string GetVersionedSysCode(int iVer, byte[] machineId6)
        {
            byte[] szRet10 = new byte[10];
            AutoThrow(GetVersionedSysCode(szRet10, iVer, machineId6));
            // Reads only the first 9 bytes so that the trailing terminator is left out of the
            // string.
            return Encoding.ASCII.GetString(szRet10, 0, 9);
        }

        internal static string SplitVersionedSysCode(string szVerSys, out int piVerRet)
        {
            byte[] szSysRet4 = new byte[4];
            AutoThrow(SplitVersionedSysCode(szVerSys, szSysRet4, out piVerRet));
            // Reads 3 bytes and drops the terminator; piVerRet is always assigned, even when the
            // call throws.
            return Encoding.ASCII.GetString(szSysRet4, 0, 3);
        }

        internal static void ValidateShortLicenseSz(string szLicense, byte[] machineIdArr, UInt32 machineIdArrSize, UInt32 uVersion, UInt32 uType, UInt32 uModel, string szCompanyName)
        {
            AutoThrow(ValidateShortLicenseSz(szLicense, machineIdArr, machineIdArrSize, uVersion, uType, uModel, ToUni8(szCompanyName)));
        }

        internal static void GetLicenseProperties(string szLicense, ref DateTime? expDate)
        {
            UInt32 year = 0;
            UInt32 month = 0;
            UInt32 day = 0;
            // Set to null first, so if the native call throws the caller is left with no date.
            expDate = null;

            // Only this native call is serialized; the other wrappers run without the lock.
            lock (_lockObj)
            {
                AutoThrow(GetLicenseProperties(szLicense, ref year, ref month, ref day));
            }
            // A year of zero means the licence has no expiry date. A non-zero year with a month or
            // day out of range makes the DateTime constructor throw.
            expDate = (year != 0 ? new DateTime((int)year, (int)month, (int)day) : (DateTime?)null);
        }
        #endregion Public DLL Imports

        /// <summary>
        /// Exception that is thrown when our license library throws an error.
        /// </summary>
        internal class AndroidDormeRoLibException : Exception
        {
            /// <summary>
            /// See ErrorCode enum for error code values.
            /// </summary>
            public ErrCode ErrorCode { get; private set; }

            /// <summary>
            /// Creates a new exception using an error code.
            /// </summary>
            /// <param name="err"></param>
            public AndroidDormeRoLibException(ErrCode err)
                : this("AndroidKioWareLib error " + (int)err + ':' + err.ToString(), err)
            {
            }

            /// <summary>
            /// Creates a new exception using a custom message, and an error code.
            /// </summary>
            /// <param name="message"></param>
            /// <param name="err"></param>
            public AndroidDormeRoLibException(string message, ErrCode err)
                : base(message)
            {
                this.ErrorCode = err;
            }
        }

        /// <summary>
        /// License Error description and code. Used by the license system.
        /// </summary>
        internal enum ErrCode
        {
            /// <summary>Please enter a License Key.</summary>
            [Description("Please enter a License Key.")]
            ErrNone = 0,
            /// <summary>Product Type is invalid.</summary>
            [Description("Product Type is invalid.")]
            ErrType,
            /// <summary>Product Model is invalid.</summary>
            [Description("Product Model is invalid.")]
            ErrModel,
            /// <summary>Company is invalid.</summary>
            [Description("Company is invalid.")]
            ErrCompany,
            /// <summary>System Code is invalid.</summary>
            [Description("System Code is invalid.")]
            ErrSysCode,
            /// <summary>Version is invalid.</summary>
            [Description("Version is invalid.")]
            ErrVersion,
            /// <summary>An error occurred. Error 948.</summary>
            [Description("An error occurred. Error 948.")]
            ErrCryptData,
            /// <summary>License Key is invalid.</summary>
            [Description("License Key is invalid.")]
            ErrLic,
            /// <summary>License code must be XXXX-XXXX-XXXX-XXXX </summary>
            [Description("License code must be XXXX-XXXX-XXXX-XXXX ")]
            ErrLicLength,
            /// <summary>License Key is invalid for this computer.</summary>
            [Description("License Key is invalid for this computer.")]
            ErrMachineIdMatch,
            /// <summary>This license is expired.</summary>
            [Description("This license is expired.")]
            ErrTimeLimit,
            /// <summary>System date is invalid.</summary>
            [Description("System date is invalid.")]
            ErrLocalTimeAPI,
        }

        internal class DormeRoLib
        {
            #region DLL Imports

            [DllImport(@"KiowareLib.dll", EntryPoint = "#13", CharSet = CharSet.Unicode)]
            private static extern bool GetMachineIds([MarshalAs(UnmanagedType.LPArray)]byte[] pbIdRet, ref UInt32 pLen);

            #endregion DLL Imports

            internal static byte[] GetMachineIds()
            {
                // Room for 120 bytes; pLen passes in that capacity and comes back holding the
                // number of bytes written.
                byte[] pbIdRet = new byte[120];
                UInt32 pLen = (UInt32)pbIdRet.Length;
                // The bool result is ignored, so the return depends only on the length the native
                // call writes back.
                GetMachineIds(pbIdRet, ref pLen);
                // Trims the buffer to the reported length. For example, a length of 24 gives a
                // 24-byte array. A length above 120 grows the array and pads it with zeros.
                Array.Resize(ref pbIdRet, (int)pLen);

                return pbIdRet;
            }

        }

        #region Helper Methods

        /// <summary>
        /// Returns UTF-8 bytes plus a trailing zero. For example, "AB" becomes 41 42 00. A null
        /// string throws from GetBytes.
        /// </summary>
        public static byte[] ToUni8(string s)
        {
            byte[] u8 = Encoding.UTF8.GetBytes(s);
            byte[] retVal = new byte[u8.Length + 1];
            System.Array.Copy(u8, retVal, u8.Length);
            retVal[u8.Length] = 0;
            return retVal;
        }

        /**
        * Throws an exception if an error is detected, so we don't accidentally break out of the callstack.
        **/
        private static void AutoThrow(ErrCode err)
        {
            // Recorded before the check, so GetLastErrCode also reports ErrNone after a call that
            // succeeds.
            _lastErr = err;
            if (err != ErrCode.ErrNone)
                throw new AndroidDormeRoLibException("AndroidKioWareLib error " + (int)err + ':' + err.ToString(), err);
        }

        #endregion Helper Methods

    }
}
