/*
 * Wraps a native video-conferencing client and its SOAP portal service behind static methods. Init
 * creates the main window, starts the native client so it renders into the window's render surface
 * with native events routed to OnVidyoMessage, and then builds the authenticated portal client.
 * OnVidyoMessage tracks whether a conference is active and hides the window when one ends. The
 * audio, mute, preview and online methods pass pointers to small stack structs to the native side.
 * The lookup methods query the portal by email, display name or extension and then place a direct
 * call or join a room. Those calling methods use _portalService and MainWnd directly, so Init must
 * have succeeded before they are called.
 */
using System;
using System.Text;
using VGUClientLogic;
using static VGUClientLogic.Vidyo32;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;
using BRIRONO.DormeRo.Client.Platform.Shared;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
    static partial class KioVidyo
    {
        /// <summary>
        /// SetPreviewMode maps PictureInPicture and Split to the matching native modes; None, and
        /// any other value, maps to the native "none" mode.
        /// </summary>
        public enum PreviewMode
        {
            None,
            PictureInPicture,
            Split
        }

        /// <summary>
        /// MainWnd is used by KioVidyo to display the Vidyo dialog
        /// </summary>
        public static KioBrironoCfWnd MainWnd { get { return KioBrironoCF.MainWnd; } internal set { KioBrironoCF.MainWnd = value; } }

        /// <summary>
        /// Serves as the "already initialised" marker: Init throws while this is non-zero. It is
        /// assigned before the native client starts, so it stays set even if a later step of Init
        /// fails.
        /// </summary>
        static IntPtr _renderHwnd;

        /// <summary>
        /// Init swallows its own exceptions after logging them. Callers can tell that it failed
        /// only because MainWnd is null afterwards. A second call throws, and that exception is not
        /// caught here.
        /// </summary>
        public unsafe static void Init()
        {
            if (_renderHwnd != IntPtr.Zero)
            {
                throw new Exception("Cannot call KioVidyo.Init more than once!");
            }
            try
            {
                // Normalises the service URL stored in the settings, because InitPortalService
                // later appends the WSDL path to it.
                Globals.Settings.communication.brironoCF.vidyoEngine.serviceUrl = Shared.Utils.EnsureValidProtocol(Globals.Settings.communication.brironoCF.vidyoEngine.serviceUrl);
                KioVidyo.MainWnd = new KioBrironoCfWnd();
                // Its own handle as well as the render surface's: Invoke and BeginInvoke need it
                // before the window is first shown.
                IntPtr wndHandle = MainWnd.Handle;
                // The native client draws into the render surface's handle, not the main window's
                // handle.
                _renderHwnd = MainWnd._renderSurface.Handle;
                System.Drawing.Rectangle rect = KioVidyo.MainWnd.ClientRectangle;
                // pRect is the raw address of the local rect, so it is valid only until Init
                // returns.
                IntPtr pRect = new IntPtr(&rect);

                // Logs go under the user-data directory, which is created here if it does not
                // exist yet.
                String logPath = Shared.Globals.DefaultSystemUserDataDirectory + "Vidyo\\Logs\\";
                if (!System.IO.Directory.Exists(logPath))
                {
                    System.IO.Directory.CreateDirectory(logPath);
                }
                VidyoClientLogParams logParams = new VidyoClientLogParams();
                logParams.logSize = 100000;
                logParams.setpathToLogDir(logPath);
                logParams.setlogBaseFileName("");
                logParams.setLogLevelsAndCategories("");
                logParams.setPathToDumpDir("");
                // The native calls take pointers, so each parameter struct is copied into
                // CoTaskMem memory.
                IntPtr pLogParams = Marshal.AllocCoTaskMem(Marshal.SizeOf(logParams));
                Marshal.StructureToPtr(logParams, pLogParams, true);
                
                VidyoClientProfileParams ClientProfileParams = new VidyoClientProfileParams();

                ClientProfileParams.setCONFIG_KEY_PATH("");
                ClientProfileParams.setMYDOCS_DIR("");
                ClientProfileParams.portNumber = 0;
                ClientProfileParams.setPRODUCT_NAME("");
                ClientProfileParams.setPROGFILES_DIR("");
                ClientProfileParams.setVIDYO_DIR("");
                ClientProfileParams.setCERT_FILE_DIR("\\Vidyo Desktop\\");
                ClientProfileParams.setINSTALLED_APP_DIR("\\Vidyo Desktop\\");
              
                IntPtr pClientProfileParams = Marshal.AllocCoTaskMem(Marshal.SizeOf(ClientProfileParams));
                Marshal.StructureToPtr(ClientProfileParams, pClientProfileParams, true);

                // The same delegate is given to both calls. It lives in a static field, so the
                // garbage collector does not reclaim it while native code can still call back
                // through it.
                Vidyo32.VidyoClientInitialize(vidyoMsgDelegate, IntPtr.Zero, pLogParams);
                // A return value of 1 means success, as the check below shows.
                int resultStart = Vidyo32.VidyoClientStart(vidyoMsgDelegate, IntPtr.Zero, pLogParams, _renderHwnd, pRect, IntPtr.Zero, pClientProfileParams, false);

                // DestroyStructure releases any memory that marshalling allocated inside each
                // struct, and FreeCoTaskMem then frees the block itself. Both happen before the
                // result check, so memory is released whether or not the start succeeded.
                Marshal.DestroyStructure(pLogParams, typeof(VidyoClientLogParams));
                Marshal.DestroyStructure(pClientProfileParams, typeof(VidyoClientProfileParams));
                Marshal.FreeCoTaskMem(pLogParams);
                Marshal.FreeCoTaskMem(pClientProfileParams);

                if (resultStart != 1)
                {
                    throw new Exception("Error starting Vidyo client: " + resultStart);
                }
                // The portal client is created only after the native client has started
                // successfully.
                InitPortalService();
            }
            catch (Exception e)
            {
                Log.Err("Could not initialize Vidyo.  " + e.Message);
                // Closing the window and clearing MainWnd turns Poll into a no-op after a failed
                // Init.
                if (KioVidyo.MainWnd != null)
                {
                    KioVidyo.MainWnd.Close();
                    KioVidyo.MainWnd = null;
                }
            }
        }

        /// <summary>
        /// Returns early if the client already exists, so repeated calls reuse the first instance
        /// and its credentials.
        /// </summary>
        private static void InitPortalService()
        {
            if (_portalService != null)
            {
                return;
            }
            _portalService = new VidyoPortalWithAuthentication(
                Globals.Settings.communication.brironoCF.vidyoEngine.userName,
                Globals.Settings.communication.brironoCF.vidyoEngine.password);
            // Appends the fixed WSDL path to the URL that Init normalised.
            _portalService.Url = Globals.Settings.communication.brironoCF.vidyoEngine.serviceUrl + "/services/v1_1/VidyoPortalUserService?wsdl";
        }

        static VidyoClientOutEventCallback vidyoMsgDelegate = OnVidyoMessage;
        static VidyoPortalWithAuthentication _portalService;

        /// <summary>
        /// Handles only three native events and ignores every other one. A conference ending clears
        /// the active flag and hides the window through BeginInvoke, which posts the Hide call to
        /// the thread that owns the window instead of running it on the callback's thread.
        /// </summary>
        static void OnVidyoMessage(VidyoClientOutEvent e, IntPtr param, uint paramSize, IntPtr data)
        {
            switch (e)
            {
                case VidyoClientOutEvent.VIDYO_CLIENT_OUT_EVENT_CONFERENCE_ACTIVE:
                    _callActive = true;
                    break;
                case VidyoClientOutEvent.VIDYO_CLIENT_OUT_EVENT_CONFERENCE_ENDED:
                    _callActive = false;
                    KioVidyo.MainWnd?.BeginInvoke(new Action(() => KioVidyo.MainWnd.Hide()));
                    break;
                case VidyoClientOutEvent.VIDYO_CLIENT_OUT_EVENT_PORTAL_SERVICE:
                    // Reinterprets param as the portal-service event struct. A failed request is
                    // only logged, together with its request id and HTTP status.
                    var res = (Vidyo.VidyoClientOutEventPortalService)Marshal.PtrToStructure(param, typeof(Vidyo.VidyoClientOutEventPortalService));
                    if (res.directCall.error != VidyoClientError.VIDYO_CLIENT_ERROR_OK)
                    {
                        Log.Err("Portal service request " + res.directCall.requestId + " failed: " + res.directCall.error + ", HTTP " + res.directCall.httpStatusCode);
                    }
                    break;
            }
        }

        /// <summary>
        /// Sends a first request with a buffer holding a default configuration struct and returns
        /// straight away if that request does not return 0. Otherwise it reads the struct back,
        /// clears five flags, writes it into the same buffer and returns the result of
        /// SET_CONFIGURATION, where 0 means success.
        /// </summary>
        unsafe static uint SetConfig()
        {
            VidyoClientRequestConfiguration config = new VidyoClientRequestConfiguration();
            int size = Marshal.SizeOf(config);
            IntPtr req = Marshal.AllocCoTaskMem(size);
            Marshal.StructureToPtr(config, req, false);
            uint result = Vidyo.SendRequest(VidyoClientRequest.VIDYO_CLIENT_REQUEST_MIN, req.ToPointer(), size);
            if (result != 0)
            {
                return result;
            }
            config = (VidyoClientRequestConfiguration)Marshal.PtrToStructure(req, typeof(VidyoClientRequestConfiguration));
            config.enableForceProxy = 0;
            config.enableAutoLogIn = 0;
            config.enableFullScreenVideo = 0;
            config.enableEntryTone = 0;
            config.enableShowConfParticipantName = 0;
            Marshal.StructureToPtr(config, req, false);
            result = Vidyo.SendRequest(VidyoClientRequest.VIDYO_CLIENT_REQUEST_SET_CONFIGURATION, req.ToPointer(), size);
            Marshal.DestroyStructure(req, typeof(VidyoClientRequestConfiguration));
            Marshal.FreeCoTaskMem(req);
            return result;
        }

        /// <summary>
        /// A portal client that adds HTTP Basic credentials to every web request it creates.
        /// </summary>
        private class VidyoPortalWithAuthentication : VidyoPortalUserService.VidyoPortalUserService
        {
            string _u, _p;
            public VidyoPortalWithAuthentication(string u, string p)
            {
                _u = u;
                _p = p;
            }

            protected override System.Net.WebRequest GetWebRequest(Uri uri)
            {
                System.Net.WebRequest req = base.GetWebRequest(uri);
                // The header value is Base64 of the ASCII text "user:password". For example, user
                // "a" and password "b" give "a:b", which encodes to "YTpi". Any non-ASCII
                // characters are encoded as '?'.
                req.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(_u + ':' + _p)));
                return req;
            }
        }



        /// <summary>
        /// Forwards to the window's Poll; does nothing when Init failed or has not run yet.
        /// </summary>
        public static void Poll()
        {
            if (KioVidyo.MainWnd != null)
            {
                KioVidyo.MainWnd.Poll();
            }
        }

        /// <summary>
        /// Set and cleared by native conference events, and also cleared directly by Leave.
        /// </summary>
        static bool _callActive = false;
        public static bool IsCallActive() { return _callActive; }

        public static void AnswerCall()
        {
            Vidyo32.VidyoClientSendEvent(VidyoClientInEvent.VIDYO_CLIENT_IN_EVENT_ANSWER, IntPtr.Zero, 0);
        }

        public static void DeclineCall()
        {
            Vidyo32.VidyoClientSendEvent(VidyoClientInEvent.VIDYO_CLIENT_IN_EVENT_DECLINE, IntPtr.Zero, 0);
        }

        /// <summary>
        /// Sends both cancel and leave, then clears the flag at once instead of waiting for the
        /// native CONFERENCE_ENDED event.
        /// </summary>
        public static void Leave()
        {
            Vidyo32.VidyoClientSendEvent(VidyoClientInEvent.VIDYO_CLIENT_IN_EVENT_CANCEL, IntPtr.Zero, 0);
            Vidyo32.VidyoClientSendEvent(VidyoClientInEvent.VIDYO_CLIENT_IN_EVENT_LEAVE, IntPtr.Zero, 0);
            _callActive = false;
        }

        public static void SetSpeakerVolume(double perc)
        {
            SetVolume(VidyoClientRequest.VIDYO_CLIENT_REQUEST_SET_VOLUME_AUDIO_OUT, perc);
        }

        public static void SetMicVolume(double perc)
        {
            SetVolume(VidyoClientRequest.VIDYO_CLIENT_REQUEST_SET_VOLUME_AUDIO_IN, perc);
        }

        /// <summary>
        /// Clamps perc to the range 0–100 and scales it to 0–65535. For example, 50 gives
        /// 65535*50/100 = 32767.5, which the cast truncates to 32767. The result of the request is
        /// not checked.
        /// </summary>
        unsafe static void SetVolume(VidyoClientRequest inOut, double perc)
        {
            if (perc < 0)
            {
                perc = 0;
            }
            else if (perc > 100)
            {
                perc = 100;
            }
            VidyoClientRequestVolume data = new VidyoClientRequestVolume();
            // Taking the address of a local needs no fixed statement, because stack locals never
            // move.
            VidyoClientRequestVolume* r = &data;
            data.volume = (uint)(65535 * perc / 100.0);
            Vidyo.SendRequest(inOut, r, Marshal.SizeOf(data));
        }

        public static double GetSpeakerVolume()
        {
            return GetVolume(VidyoClientRequest.VIDYO_CLIENT_REQUEST_GET_VOLUME_AUDIO_OUT);
        }

        public static double GetMicVolume()
        {
            return GetVolume(VidyoClientRequest.VIDYO_CLIENT_REQUEST_GET_VOLUME_AUDIO_IN);
        }

        /// <summary>
        /// Reverses the scaling in SetVolume: a reading of 32767 returns about 49.999. A failed
        /// request returns 0, which cannot be told apart from a real reading of zero.
        /// </summary>
        unsafe static double GetVolume(VidyoClientRequest req)
        {
            VidyoClientRequestVolume data = new VidyoClientRequestVolume();
            VidyoClientRequestVolume* r = &data;
            if (Vidyo.SendRequest(req, r, Marshal.SizeOf(data)) == 0)
            {
                return data.volume / 65535.0 * 100;
            }
            return 0;
        }

        public static void MuteSpeaker(bool mute)
        {
            Mute(VidyoClientInEvent.VIDYO_CLIENT_IN_EVENT_MUTE_AUDIO_OUT, mute);
        }

        public static void MuteMic(bool mute)
        {
            Mute(VidyoClientInEvent.VIDYO_CLIENT_IN_EVENT_MUTE_AUDIO_IN, mute);
        }

        /// <summary>
        /// Posts a mute event whose payload carries the requested state as a native VidyoBool.
        /// </summary>
        unsafe static void Mute(VidyoClientInEvent inOut, bool mute)
        {
            VidyoClientInEventMute pData = new VidyoClientInEventMute();
            VidyoClientInEventMute* pMute = &pData;
            pData.isMuted = (mute) ? VidyoBool.VIDYO_TRUE : VidyoBool.VIDYO_FALSE;
            Vidyo.PostEvent(inOut, pMute, Marshal.SizeOf(pData));
        }

        public static bool IsSpeakerMuted()
        {
            return IsMuted(VidyoClientRequest.VIDYO_CLIENT_REQUEST_GET_MUTED_AUDIO_OUT);
        }

        public static bool IsMicMuted()
        {
            return IsMuted(VidyoClientRequest.VIDYO_CLIENT_REQUEST_GET_MUTED_AUDIO_IN);
        }

        /// <summary>
        /// Returns true only when the request succeeds and reports VIDYO_TRUE. A failed request
        /// reads as "not muted".
        /// </summary>
        unsafe static bool IsMuted(VidyoClientRequest req)
        {
            VidyoClientRequestGetMuted data = new VidyoClientRequestGetMuted();
            VidyoClientRequestGetMuted* pMuted = &data;
            if (Vidyo.SendRequest(req, pMuted, Marshal.SizeOf(data)) == 0)
            {
                if (data.isMuted != VidyoBool.VIDYO_TRUE)
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        unsafe public static void SetPreviewMode(PreviewMode v)
        {
            VidyoClientInEventPreview eventPreview = new VidyoClientInEventPreview();
            VidyoClientInEventPreview* pPreview = &eventPreview;
            switch (v)
            {
                case PreviewMode.PictureInPicture:
                    eventPreview.PreviewMode = VidyoClientPreviewMode.VIDYO_CLIENT_PREVIEW_MODE_PIP;
                    break;
                case PreviewMode.Split:
                    eventPreview.PreviewMode = VidyoClientPreviewMode.VIDYO_CLIENT_PREVIEW_MODE_SPLIT;
                    break;
                default:
                    eventPreview.PreviewMode = VidyoClientPreviewMode.VIDYO_CLIENT_PREVIEW_MODE_NONE;
                    break;
            }
            Vidyo.PostEvent(VidyoClientInEvent.VIDYO_CLIENT_IN_EVENT_PREVIEW, pPreview, Marshal.SizeOf(eventPreview));
        }

        /// <summary>
        /// The native event carries an "offline" flag, so the argument is negated before it is
        /// sent.
        /// </summary>
        unsafe public static void SetOnline(bool v)
        {
            Vidyo.VidyoClientInEventSetOffline eventSetOffline = new Vidyo.VidyoClientInEventSetOffline();
            eventSetOffline.offline = !v;
            Vidyo.PostEvent(VidyoClientInEvent.VIDYO_CLIENT_IN_EVENT_SET_OFFLINE, &eventSetOffline, Marshal.SizeOf(eventSetOffline));
        }

        /// <summary>
        /// errCode 0 means success, and the lookup methods then put the entity id in msg. The codes
        /// used here are -1 for missing input or no match, -2 when joinConference is not OK, and -6
        /// for an exception, whose message goes into msg.
        /// </summary>
        public class Result
        {
            public int errCode;
            public string msg;

            public Result(int eCode = 0, string m = null)
            {
                errCode = eCode;
                msg = m;
            }
        }

        /// <summary>
        /// Resolves the email address to an entity id and returns the lookup's failure unchanged,
        /// or else places a direct call to that id.
        /// </summary>
        public static Result CallUserByEmail(string v)
        {
            var r = GetUserIdFromEmail(v);
            if (r.errCode != 0)
            {
                return r;
            }
            return CallUserById(r.msg);
        }

        public static Result CallUserByDisplayName(string v)
        {
            var r = GetUserIdFromDisplayName(v);
            if (r.errCode != 0)
            {
                return r;
            }
            return CallUserById(r.msg);
        }

        /// <summary>
        /// Searches members sorted by extension and calls the first entity whose extension matches
        /// v exactly, ignoring case. The search returns at most ten entities, and only those are
        /// checked.
        /// </summary>
        public static Result CallUserByNumber(string v)
        {
            VidyoPortalUserService.Entity[] entities;
            Result r;
            try
            {
                entities = _Search(VidyoPortalUserService.EntityType.Member, v, "extension");
                foreach (var e in entities)
                {
                    if (v.Equals(e.extension, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return CallUserById(e.entityID);
                    }
                }
                r = new Result(-1, "User not found");
            }
            catch (Exception ex)
            {
                r = new Result(-6, ex.Message);
            }
            return r;
        }

        public static Result CallUserById(string v)
        {
            if (string.IsNullOrEmpty(v))
            {
                return new Result(-1, "No user specified");
            }
            // The fixed request id is echoed in the native portal-service event, where
            // OnVidyoMessage logs it on failure. _Call reports errors only through the log, so any
            // non-empty id returns errCode 0.
            _Call(Vidyo.VidyoClientPortalServiceEntityType.VIDYO_CLIENT_ENTITY_TYPE_MEMBER, 800001, v);
            return new Result();
        }

        public static Result CallRoomById(string v)
        {
            return CallRoom(VidyoPortalUserService.ItemChoiceType1.conferenceID, v);
        }

        public static Result CallRoomByNumber(string v)
        {
            return CallRoom(VidyoPortalUserService.ItemChoiceType1.extension, v);
        }

        /// <summary>
        /// ItemElementName tells the portal whether Item holds a conference id or an extension. The
        /// window is shown only after joinConference returns OK. Invoke runs Show on the window's
        /// thread and blocks until it has finished.
        /// </summary>
        static Result CallRoom(VidyoPortalUserService.ItemChoiceType1 idType, string v)
        {
            if (string.IsNullOrEmpty(v))
            {
                return new Result(-1, "No room specified");
            }
            VidyoPortalUserService.JoinConferenceRequest req = new VidyoPortalUserService.JoinConferenceRequest();
            req.Item = v;
            req.ItemElementName = idType;
            try
            {
                VidyoPortalUserService.JoinConferenceResponse res = _portalService.joinConference(req);
                if (res.OK != VidyoPortalUserService.BoolResponseCodeType.OK)
                {
                    return new Result(-2, "joinConference failed");
                }
            }
            catch (Exception e)
            {
                return new Result(-6, e.Message);
            }
            KioVidyo.MainWnd.Invoke(new Action(() =>
            {
                KioVidyo.MainWnd.Show();
            }));
            return new Result();
        }

        /// <summary>
        /// Builds a direct-call request on the stack and posts it as a native event. The window is
        /// shown only if posting succeeds; otherwise the failure is logged.
        /// </summary>
        unsafe static void _Call(Vidyo.VidyoClientPortalServiceEntityType entityType, uint requestId, string id)
        {
            Vidyo.VidyoClientInEventPortalService inService = new Vidyo.VidyoClientInEventPortalService();
            Vidyo.VidyoClientInEventPortalService* pInService = &inService;
            inService.directCall.typeRequest = Vidyo.VidyoClientPortalServiceTypeRequest.VIDYO_CLIENT_SERVICE_TYPE_DIRECT_CALL;
            inService.directCall.requestId = requestId;
            inService.directCall.entityType = entityType;
            inService.directCall.entityID = id;
            if (!Vidyo.PostEvent(VidyoClientInEvent.VIDYO_CLIENT_IN_EVENT_PORTAL_SERVICE, pInService, Marshal.SizeOf(inService)))
            {
                Log.Err("Portal service call failed");
            }
            else
            {
                KioVidyo.MainWnd.Invoke(new Action(() =>
                {
                    KioVidyo.MainWnd.Show();
                }));
            }
        }

        /// <summary>
        /// When several accounts share the email address, it logs a warning and uses the first
        /// entity returned. A missing or empty result gives -1.
        /// </summary>
        public static Result GetUserIdFromEmail(string v)
        {
            VidyoPortalUserService.SearchByEmailRequest req = new VidyoPortalUserService.SearchByEmailRequest();
            req.emailAddress = v;
            try
            {
                VidyoPortalUserService.SearchByEmailResponse res = _portalService.searchByEmail(req);
                if (res.Entity == null || res.Entity.Length == 0)
                {
                    return new Result(-1, "User not found");
                }
                if (res.Entity.Length > 1)
                {
                    Log.Warn("Vidyo user (" + v + ") has " + res.Entity.Length + " accounts with the same email address.  Using the first, with display name (" + res.Entity[0].displayName + ')');
                }
                return new Result(0, res.Entity[0].entityID);
            }
            catch (Exception e)
            {
                return new Result(-6, e.Message);
            }
        }

        /// <summary>
        /// Turns the display-name lookup into a Result: null gives -1, and exceptions from the
        /// portal search give -6.
        /// </summary>
        public static Result GetUserIdFromDisplayName(string v)
        {
            try
            {
                var user = _GetUserFromDisplayName(v);
                if (user == null)
                {
                    return new Result(-1, "User not found");
                }
                return new Result(0, user.entityID);
            }
            catch (Exception e)
            {
                return new Result(-6, e.Message);
            }
        }

        /// <summary>
        /// Searches members sorted by display name and returns the first entity whose display name
        /// matches v exactly, ignoring case. It returns null when none of the up to ten results
        /// match. Exceptions propagate to the caller.
        /// </summary>
        internal static VidyoPortalUserService.Entity _GetUserFromDisplayName(string v)
        {
            var entities = _Search(VidyoPortalUserService.EntityType.Member, v, "Display name");
            foreach (var e in entities)
            {
                if (v.Equals(e.displayName, StringComparison.CurrentCultureIgnoreCase))
                {
                    return e;
                }
            }
            return null;
        }

        /// <summary>
        /// Searches ascending with a limit of ten, using v as the query text. A null Entity array
        /// is replaced with an empty one so callers can loop over it safely. Portal exceptions are
        /// not caught here; callers turn them into -6.
        /// </summary>
        internal static VidyoPortalUserService.Entity[] _Search(VidyoPortalUserService.EntityType et, string v, string sortBy)
        {
            VidyoPortalUserService.SearchRequest req = new VidyoPortalUserService.SearchRequest();
            req.Filter = new VidyoPortalUserService.Filter();
            req.Filter.EntityType = et;
            req.Filter.EntityTypeSpecified = true;
            req.Filter.query = v;
            req.Filter.sortBy = sortBy;
            req.Filter.dir = VidyoPortalUserService.sortDir.ASC;
            req.Filter.limit = 10;
            VidyoPortalUserService.SearchResponse res = _portalService.search(req);
            if (res.Entity == null)
            {
                res.Entity = new VidyoPortalUserService.Entity[0];
            }
            return res.Entity;
        }
    }
}
