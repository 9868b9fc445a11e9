// Stand-in for the video-calling client library (VGUClientLogic.Vidyo32, a wrapper of the video
// engine's native DLL), which cannot be had here. Only the members the client calls. There is no
// engine behind it: no camera, no media, no calls come in. It takes the client's events and
// requests, keeps the volume and mute state it is given, and tells the client through its
// callback when a direct call is connected and when a conference is left.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace VGUClientLogic
{
    public static class Vidyo32
    {
        public enum VidyoBool { VIDYO_FALSE, VIDYO_TRUE }

        public enum VidyoClientError { VIDYO_CLIENT_ERROR_OK }

        public enum VidyoClientPreviewMode { VIDYO_CLIENT_PREVIEW_MODE_NONE, VIDYO_CLIENT_PREVIEW_MODE_PIP, VIDYO_CLIENT_PREVIEW_MODE_SPLIT }

        public enum VidyoClientInEvent
        {
            VIDYO_CLIENT_IN_EVENT_ANSWER = 1,
            VIDYO_CLIENT_IN_EVENT_DECLINE,
            VIDYO_CLIENT_IN_EVENT_CANCEL,
            VIDYO_CLIENT_IN_EVENT_LEAVE,
            VIDYO_CLIENT_IN_EVENT_MUTE_AUDIO_IN,
            VIDYO_CLIENT_IN_EVENT_MUTE_AUDIO_OUT,
            VIDYO_CLIENT_IN_EVENT_PREVIEW,
            VIDYO_CLIENT_IN_EVENT_SET_OFFLINE,
            VIDYO_CLIENT_IN_EVENT_RESIZE,
            VIDYO_CLIENT_IN_EVENT_PORTAL_SERVICE = 4000
        }

        public enum VidyoClientOutEvent
        {
            VIDYO_CLIENT_OUT_EVENT_CONFERENCE_ACTIVE = 1,
            VIDYO_CLIENT_OUT_EVENT_CONFERENCE_ENDED,
            VIDYO_CLIENT_OUT_EVENT_PORTAL_SERVICE = 3000
        }

        public enum VidyoClientRequest
        {
            VIDYO_CLIENT_REQUEST_MIN = 1,
            VIDYO_CLIENT_REQUEST_SET_CONFIGURATION,
            VIDYO_CLIENT_REQUEST_GET_VOLUME_AUDIO_IN,
            VIDYO_CLIENT_REQUEST_SET_VOLUME_AUDIO_IN,
            VIDYO_CLIENT_REQUEST_GET_VOLUME_AUDIO_OUT,
            VIDYO_CLIENT_REQUEST_SET_VOLUME_AUDIO_OUT,
            VIDYO_CLIENT_REQUEST_GET_MUTED_AUDIO_IN,
            VIDYO_CLIENT_REQUEST_GET_MUTED_AUDIO_OUT
        }

        public delegate void VidyoClientOutEventCallback(VidyoClientOutEvent actionType, IntPtr param, uint paramSize, IntPtr data);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct VidyoClientLogParams
        {
            public uint logSize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] string pathToLogDir;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] string logBaseFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)] string logLevelsAndCategories;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] string pathToDumpDir;
            public void setpathToLogDir(string v) { pathToLogDir = v; }
            public void setlogBaseFileName(string v) { logBaseFileName = v; }
            public void setLogLevelsAndCategories(string v) { logLevelsAndCategories = v; }
            public void setPathToDumpDir(string v) { pathToDumpDir = v; }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct VidyoClientProfileParams
        {
            public uint portNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] string CONFIG_KEY_PATH;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] string MYDOCS_DIR;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] string PRODUCT_NAME;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] string PROGFILES_DIR;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] string VIDYO_DIR;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] string CERT_FILE_DIR;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] string INSTALLED_APP_DIR;
            public void setCONFIG_KEY_PATH(string v) { CONFIG_KEY_PATH = v; }
            public void setMYDOCS_DIR(string v) { MYDOCS_DIR = v; }
            public void setPRODUCT_NAME(string v) { PRODUCT_NAME = v; }
            public void setPROGFILES_DIR(string v) { PROGFILES_DIR = v; }
            public void setVIDYO_DIR(string v) { VIDYO_DIR = v; }
            public void setCERT_FILE_DIR(string v) { CERT_FILE_DIR = v; }
            public void setINSTALLED_APP_DIR(string v) { INSTALLED_APP_DIR = v; }
        }

        public struct VidyoClientRequestConfiguration
        {
            public uint enableForceProxy;
            public uint enableAutoLogIn;
            public uint enableFullScreenVideo;
            public uint enableEntryTone;
            public uint enableShowConfParticipantName;
        }

        public struct VidyoClientRequestVolume { public uint volume; }

        public struct VidyoClientRequestGetMuted { public VidyoBool isMuted; }

        public struct VidyoClientInEventMute { public VidyoBool isMuted; }

        public struct VidyoClientInEventPreview { public VidyoClientPreviewMode PreviewMode; }

        public struct VidyoClientInEventResize { public uint x, y, width, height; }

        static VidyoClientOutEventCallback _callback;
        static readonly Dictionary<VidyoClientRequest, uint> _state = new Dictionary<VidyoClientRequest, uint>();

        public static VidyoBool VidyoClientInitialize(VidyoClientOutEventCallback callback, IntPtr data, IntPtr logParams)
        {
            _callback = callback;
            return VidyoBool.VIDYO_TRUE;
        }

        /// <summary>1 when the engine has started.</summary>
        public static int VidyoClientStart(VidyoClientOutEventCallback callback, IntPtr data, IntPtr logParams, IntPtr parentWindow, IntPtr videoRect, IntPtr reserved, IntPtr profileParams, bool restart)
        {
            _callback = callback;
            return parentWindow == IntPtr.Zero ? 0 : 1;
        }

        /// <summary>Not zero when the engine takes the event.</summary>
        public static uint VidyoClientSendEvent(VidyoClientInEvent e, IntPtr param, int paramSize)
        {
            if (_callback == null)
            {
                return 0;
            }
            switch (e)
            {
                case VidyoClientInEvent.VIDYO_CLIENT_IN_EVENT_MUTE_AUDIO_IN:
                    _state[VidyoClientRequest.VIDYO_CLIENT_REQUEST_GET_MUTED_AUDIO_IN] = (uint)Marshal.ReadInt32(param);
                    break;
                case VidyoClientInEvent.VIDYO_CLIENT_IN_EVENT_MUTE_AUDIO_OUT:
                    _state[VidyoClientRequest.VIDYO_CLIENT_REQUEST_GET_MUTED_AUDIO_OUT] = (uint)Marshal.ReadInt32(param);
                    break;
                case VidyoClientInEvent.VIDYO_CLIENT_IN_EVENT_PORTAL_SERVICE:
                    // A direct call (typeRequest 0) is connected at once.
                    if (Marshal.ReadInt32(param) == 0)
                    {
                        _callback(VidyoClientOutEvent.VIDYO_CLIENT_OUT_EVENT_CONFERENCE_ACTIVE, IntPtr.Zero, 0, IntPtr.Zero);
                    }
                    break;
                case VidyoClientInEvent.VIDYO_CLIENT_IN_EVENT_LEAVE:
                    _callback(VidyoClientOutEvent.VIDYO_CLIENT_OUT_EVENT_CONFERENCE_ENDED, IntPtr.Zero, 0, IntPtr.Zero);
                    break;
            }
            return 1;
        }

        /// <summary>0 when the request succeeds.</summary>
        public static uint VidyoClientSendRequest(VidyoClientRequest request, IntPtr param, int paramSize)
        {
            if (_callback == null)
            {
                return 1;
            }
            switch (request)
            {
                case VidyoClientRequest.VIDYO_CLIENT_REQUEST_SET_VOLUME_AUDIO_IN:
                case VidyoClientRequest.VIDYO_CLIENT_REQUEST_SET_VOLUME_AUDIO_OUT:
                    _state[request - 1] = (uint)Marshal.ReadInt32(param);
                    break;
                case VidyoClientRequest.VIDYO_CLIENT_REQUEST_GET_VOLUME_AUDIO_IN:
                case VidyoClientRequest.VIDYO_CLIENT_REQUEST_GET_VOLUME_AUDIO_OUT:
                case VidyoClientRequest.VIDYO_CLIENT_REQUEST_GET_MUTED_AUDIO_IN:
                case VidyoClientRequest.VIDYO_CLIENT_REQUEST_GET_MUTED_AUDIO_OUT:
                    uint v;
                    _state.TryGetValue(request, out v);
                    Marshal.WriteInt32(param, (int)v);
                    break;
            }
            return 0;
        }
    }
}
