/*
 * Wraps a native browser-frame handle, held in the base class's _p, and forwards each operation to
 * native exports through the private CAPI class. The constructor resolves the owning KioBrowser by
 * asking the native side for the browser handle and looking it up in Globals.BrowserEngine.
 * Disposal clears that reference before the base class handles the rest. URLs passed to LoadUrl go
 * through the shared URL substitution first. An empty native URL is reported as about:blank, so
 * blank checks behave the same for a frame with no URL as for one showing an explicit blank page.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;


namespace BRIRONO.DormeRo.Client.Platform.Client
{
    class KioBrowserFrame : _KioRefObject
    {
        /// <summary>
        /// Set once in the constructor and set to null by Dispose, so callers must not rely on it
        /// after disposal.
        /// </summary>
        public KioBrowser Browser
        {
            get;
            private set;
        }

        public KioBrowserFrame(IntPtr p)
            : base(p)
        {
            // The base constructor has already run at this point, so _p holds the handle passed in
            // as p.
            Browser = Globals.BrowserEngine.FindBrowser(CAPI.GetBrowser_KioBrowserFrame(_p));
        }

        // ReSharper disable once UnusedMember.Local
        ~KioBrowserFrame()
        {
            // Passing false follows the dispose pattern for finalizers, telling the base that it
            // is not running from an explicit Dispose call.
            Dispose(false);
        }

        protected override void Dispose(bool disposing)
        {
            // Drops the managed reference to the owning browser before the base class releases its
            // own state.
            Browser = null;
            base.Dispose(disposing);
        }

        public bool IsMainFrame()
        {
            return CAPI.IsMainFrame_KioBrowserFrame(_p);
        }

        public long GetFrameUid()
        {
            return CAPI.GetFrameUid_KioBrowserFrame(_p);
        }

        public string GetUrl()
        {
            // PtrToStringAuto reads a null-terminated string in the platform default character
            // set, matching the CharSet.Auto used on the import.
            string url = Marshal.PtrToStringAuto(CAPI.GetUrl_KioBrowserFrame(_p));
            // Normalizing the empty string means IsUrlBlank and callers of GetUrl see one value
            // for a frame with no URL.
            if (url.Length == 0)
            {
                url = "about:blank";
            }
            return url;
        }

		public void LoadUrl(string url)
		{
		    // The substituted, URI-escaped result is what reaches the native loader, not the
		    // caller's original string.
		    url = Shared.Globals.UrlReplacement.DoUrlSubsitution(url, Shared.Globals.UrlReplacementMode.UriEscaped);

			CAPI.LoadUrl_KioBrowserFrame(_p, url);
		}

		public void LoadBlank()
		{
			// Goes through LoadUrl, so even the blank URL passes through substitution.
			LoadUrl("about:blank");
		}

        public bool IsUrlBlank()
        {
            string url = GetUrl();
            // Ordinal, case-sensitive equality, so a value such as "about:blank#top" or
            // "About:Blank" counts as not blank.
            return (url == "about:blank");
        }


        public void LoadString(string html, string fakeUrl)
		{
			// Unlike LoadUrl, neither the HTML nor fakeUrl goes through URL substitution.
			CAPI.LoadString_KioBrowserFrame(_p, html, fakeUrl);
		}

        public void AuthCredentialsResult(bool success, string username, string password, IntPtr callback)
		{
			// The callback pointer is passed back to the native side unchanged, and this class
			// never dereferences it.
			CAPI.AuthCredentialsResult_KioBrowserFrame(_p, success, username, password, callback);
		}

		public void InjectJavaScript(string code)
		{
			// A null fakeUrl is marshalled as a null pointer.
			InjectJavaScript(code, null);
		}
		public void InjectJavaScript(string code, string fakeUrl)
		{
			CAPI.InjectJavaScript_KioBrowserFrame(_p, code, fakeUrl);
		}

        /// <summary>
        /// Every export takes the frame handle first and uses cdecl. String parameters are forced
        /// to LPWStr (UTF-16) whatever CharSet says.
        /// </summary>
        private static class CAPI
        {
            /// <summary>
            /// The I1 return attribute reads the native result as a single byte instead of the
            /// default four-byte bool.
            /// </summary>
            [DllImport("KioWare_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
            [return:MarshalAs(UnmanagedType.I1)]
            // ReSharper disable once InconsistentNaming
            public static extern bool IsMainFrame_KioBrowserFrame(IntPtr p);

            [DllImport("KioWare_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
            // ReSharper disable once InconsistentNaming
            public static extern IntPtr GetBrowser_KioBrowserFrame(IntPtr p);

            [DllImport("KioWare_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
            // ReSharper disable once InconsistentNaming
            public static extern long GetFrameUid_KioBrowserFrame(IntPtr p);

            [DllImport("KioWare_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
            // ReSharper disable once InconsistentNaming
            public static extern IntPtr GetUrl_KioBrowserFrame(IntPtr p);

            [DllImport("KioWare_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
            // ReSharper disable once InconsistentNaming
            public static extern void LoadUrl_KioBrowserFrame(IntPtr p, [MarshalAs(UnmanagedType.LPWStr)] string url);

            [DllImport("KioWare_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
            // ReSharper disable once InconsistentNaming
            public static extern void LoadString_KioBrowserFrame(
                IntPtr p,
                [MarshalAs(UnmanagedType.LPWStr)] string html,
                [MarshalAs(UnmanagedType.LPWStr)] string fakeUrl);

            [DllImport("KioWare_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
            // ReSharper disable once InconsistentNaming
            public static extern void InjectJavaScript_KioBrowserFrame(
                IntPtr p,
                [MarshalAs(UnmanagedType.LPWStr)] string script,
                [MarshalAs(UnmanagedType.LPWStr)] string fakeUrl);

            /// <summary>
            /// Unlike IsMainFrame's return, success has no MarshalAs, so default bool marshalling
            /// as a four-byte value applies.
            /// </summary>
            [DllImport("KioWare_Client_Platform", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
            // ReSharper disable once InconsistentNaming
            public static extern void AuthCredentialsResult_KioBrowserFrame(
                IntPtr p,
                bool success,
                [MarshalAs(UnmanagedType.LPWStr)] string username,
                [MarshalAs(UnmanagedType.LPWStr)] string password,
                IntPtr callback);
        }
    }
}
