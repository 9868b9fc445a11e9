/*
 * Mirrors the native video-client interface as blittable structs and enums, so requests can be
 * built in managed memory and handed to the native library by pointer. Callers fill an in-event
 * struct (search or direct call) through write-only string properties. These properties encode
 * UTF-8 into fixed inline byte buffers and append a zero terminator. The caller then passes the
 * struct's address and size to PostEvent or SendRequest. Replies are described by the out-event
 * unions, whose search variant carries a block of account records laid out inline. The native side
 * works on these raw bytes, so field order, field types and buffer lengths are all part of the
 * binary layout.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using BRIRONO.DormeRo.Client.Platform.Shared;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
    /// <summary>
    /// A static holder for nested types, constants and two thin wrappers. It keeps no state between
    /// calls.
    /// </summary>
    static class Vidyo
    {
        public const uint VIDYO_CLIENT_IN_EVENT_PORTAL_SERVICE = 4000;
        public const uint VIDYO_CLIENT_OUT_EVENT_PORTAL_SERVICE = 3000;
        /// <summary>
        /// Byte lengths that include the terminating zero. MAX_URI_LEN and the email, tenant and
        /// language sizes cap the copies in the setters below, always minus one, which leaves a
        /// slot for that zero.
        /// </summary>
        private const int MAX_EID_SIZE = 129;
        private const int MAX_PID_SIZE = 129;
        private const int USERID_SIZE = 128;
        private const int MAX_URI_LEN = 257;
        private const int PIN_SIZE = 17;
        private const int VIDYO_CLIENT_PORTAL_SEARCH_SIZE = 10;
        private const int VIDYO_MAX_EMAIL_ADDRESS_SIZE = 128;
        private const int VIDYO_MAX_EXTENSION_SIZE = 64;
        private const int VIDYO_CLIENT_MAX_TENANT_ADDRESS_SIZE = 128;
        private const int VIDYO_CLIENT_LANGUAGE_CODE_SIZE = 6;
        /// <summary>
        /// Byte size of one account record. The search reply reserves
        /// VIDYO_CLIENT_PORTAL_SEARCH_SIZE such records, so 10 × 1164 = 11640 bytes.
        /// </summary>
        internal const int VIDYO_CLIENT_ACCOUNT_DATA_SIZE = 1164;

        /// <summary>
        /// Values count up from zero: DIRECT_CALL is 0 and SEARCH is 1, while INVALID is set apart
        /// at 16000. Every request and reply struct below stores this as its first field.
        /// </summary>
        public enum VidyoClientPortalServiceTypeRequest
        {
            VIDYO_CLIENT_SERVICE_TYPE_DIRECT_CALL,
            VIDYO_CLIENT_SERVICE_SEARCH,
            VIDYO_CLIENT_SERVICE_TYPE_INVALID = 16000
        }

        /// <summary>
        /// Numbering starts at 1, so MEMBER is 1 and ANY is 6. A zero-filled struct therefore holds
        /// no named entity type.
        /// </summary>
        public enum VidyoClientPortalServiceEntityType
        {
            VIDYO_CLIENT_ENTITY_TYPE_MEMBER = 1,
            VIDYO_CLIENT_ENTITY_TYPE_ROOM,
            VIDYO_CLIENT_ENTITY_TYPE_LEGACY,
            VIDYO_CLIENT_ENTITY_TYPE_IPC_ROOM,
            VIDYO_CLIENT_ENTITY_TYPE_SCHEDULED,
            VIDYO_CLIENT_ENTITY_TYPE_ANY
        }

        /// <summary>
        /// Also starts at 1, so ONLINE is 1 and ALERT_CANCELLED is 10. Zero is not a named status.
        /// </summary>
        public enum VidyoClientMemberStatus 
        {
            VIDYO_CLIENT_MEMBER_STATUS_ONLINE = 1,
            VIDYO_CLIENT_MEMBER_STATUS_OFFLINE,
            VIDYO_CLIENT_MEMBER_STATUS_BUSY,
            VIDYO_CLIENT_MEMBER_STATUS_BUSY_IN_OWN_ROOM,
            VIDYO_CLIENT_MEMBER_STATUS_RINGING,
            VIDYO_CLIENT_MEMBER_STATUS_RING_ACCEPTED,
            VIDYO_CLIENT_MEMBER_STATUS_RING_REJECTED,
            VIDYO_CLIENT_MEMBER_STATUS_RING_NO_ANSWER,
            VIDYO_CLIENT_MEMBER_STATUS_ALERTING,
            VIDYO_CLIENT_MEMBER_STATUS_ALERT_CANCELLED
        }

        public enum VidyoClientMemberMode 
        {        
            VIDYO_CLIENT_MEMBER_MODE_AVAILABLE = 1,
            VIDYO_CLIENT_MEMBER_MODE_AWAY,
            VIDYO_CLIENT_MEMBER_MODE_DONOTDISTURB
        }

        /// <summary>
        /// Zero-based, so a zero-filled search request searches by display name. The sort order
        /// below likewise defaults to ascending at zero.
        /// </summary>
        public enum VidyoClientPortalServiceSearchBy
        {
            VIDYO_CLIENT_SEARCH_BY_DISPLAY_NAME,
            VIDYO_CLIENT_SEARCH_BY_EXTENSION_NUM
        }

        public enum VidyoClientPortalServiceSortOrder 
        {
            VIDYO_CLIENT_SORT_ORDER_ASCENDING,
            VIDYO_CLIENT_SORT_ORDER_DESCENDING
        }

        /// <summary>
        /// Starts at 1, so EMPTY is 1 and OCCUPIED is 3, and zero is unnamed.
        /// </summary>
        public enum VidyoClientRoomStatus
        {
            VIDYO_CLIENT_ROOM_EMPTY = 1,
            VIDYO_CLIENT_ROOM_FULL,
            VIDYO_CLIENT_ROOM_OCCUPIED
        }
        
        //Out-event structures for Room and VCard
        public unsafe struct VidyoClientRoomMode
        {
            /// <summary>
            /// Inline 257-byte URL buffer. With no StructLayout attribute the struct is still laid
            /// out sequentially, so this buffer comes first. The whole struct is embedded by value
            /// in each account record.
            /// </summary>
            private fixed byte _roomURL[257];

            /// <summary>
            /// Write-only. Encodes the value to UTF-8, copies at most MAX_URI_LEN - 1 = 256 bytes
            /// and writes a zero right after. For example, a 300-byte URL keeps its first 256 bytes
            /// and the terminator lands in the last slot, index 256.
            /// </summary>
            public unsafe string roomURL
            {
                set
                {
                    // Writes into this instance's own inline buffer, so setting the property on a
                    // copy of the struct leaves the original untouched.
                    fixed (byte* _text = this._roomURL)
                    {
                        var text = System.Text.Encoding.UTF8.GetBytes(value);
                        var length = Math.Min(text.Length, MAX_URI_LEN - 1);
                        NativeCalls.memcpy(_text, text, (IntPtr)length);
                        _text[length] = 0;
                    }
                }
            }
            /// <summary>
            /// Each flag occupies exactly one byte, following the URL buffer.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]public bool isRoomLocked;
            [MarshalAs(UnmanagedType.I1)]public bool hasPIN;
            private fixed byte _roomPIN[17];

            public unsafe string roomPIN
            {
                set
                {
                    fixed (byte* _text = this._roomPIN)
                    {
                        var text = System.Text.Encoding.UTF8.GetBytes(value);
                        NativeCalls.memcpy(_text, text, (IntPtr)text.Length);
                        _text[text.Length] = 0;
                    }
                }
            }
            [MarshalAs(UnmanagedType.I1)]public bool hasModeratorPIN;
            private fixed byte _moderatorPIN[17];

            public unsafe string moderatorPIN
            {
                set
                {
                    fixed (byte* _text = this._moderatorPIN)
                    {
                        var text = System.Text.Encoding.UTF8.GetBytes(value);
                        NativeCalls.memcpy(_text, text, (IntPtr)text.Length);
                        _text[text.Length] = 0;
                    }
                }
            }
        }
        
        /// <summary>
        /// Sequential layout keeps the fields in declaration order. The search reply reserves room
        /// for ten of these records, VIDYO_CLIENT_ACCOUNT_DATA_SIZE bytes each.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct VidyoClientAccountData
        {
            private fixed byte _entityID[129];

            public unsafe string entityID
            {
                set
                {
                    fixed (byte* _text = this._entityID)
                    {
                        var text = System.Text.Encoding.UTF8.GetBytes(value);
                        NativeCalls.memcpy(_text, text, (IntPtr)text.Length);
                        _text[text.Length] = 0;
                    }
                }
            }
            private fixed byte _participantID[129];

            public unsafe string participantID
            {
                set
                {
                    fixed (byte* _text = this._participantID)
                    {
                        var text = System.Text.Encoding.UTF8.GetBytes(value);
                        NativeCalls.memcpy(_text, text, (IntPtr)text.Length);
                        _text[text.Length] = 0;
                    }
                }
            }
            private VidyoClientPortalServiceEntityType entityType;
            private fixed byte _ownerID[129];

            public unsafe string ownerID
            {
                set
                {
                    fixed (byte* _text = this._ownerID)
                    {
                        var text = System.Text.Encoding.UTF8.GetBytes(value);
                        NativeCalls.memcpy(_text, text, (IntPtr)text.Length);
                        _text[text.Length] = 0;
                    }
                }
            }
            private fixed byte _displayName[128];

            public unsafe string displayName
            {
                set
                {
                    fixed (byte* _text = this._displayName)
                    {
                        var text = System.Text.Encoding.UTF8.GetBytes(value);
                        // Copies at most 127 bytes, so index 127, the buffer's last byte, can
                        // always hold the terminator. An empty string writes only a zero at index
                        // 0.
                        var length = Math.Min(text.Length, 128 - 1);
                        NativeCalls.memcpy(_text, text, (IntPtr)length);
                        _text[length] = 0;
                    }
                }
            }
            private fixed byte _extension[64];

            public unsafe string extension
            {
                set
                {
                    fixed (byte* _text = this._extension)
                    {
                        var text = System.Text.Encoding.UTF8.GetBytes(value);
                        NativeCalls.memcpy(_text, text, (IntPtr)text.Length);
                        _text[text.Length] = 0;
                    }
                }
            }
            private fixed byte _emailAddress[128];

            public unsafe string emailAddress
            {
                set
                {
                    fixed (byte* _text = this._emailAddress)
                    {
                        var text = System.Text.Encoding.UTF8.GetBytes(value);
                        // The cap VIDYO_MAX_EMAIL_ADDRESS_SIZE - 1 equals the 128-byte buffer
                        // minus its terminator, so a longer address is cut to 127 bytes.
                        var length = Math.Min(text.Length, VIDYO_MAX_EMAIL_ADDRESS_SIZE - 1);
                        NativeCalls.memcpy(_text, text, (IntPtr)length);
                        _text[length] = 0;
                    }
                }
            }
            private fixed byte _tenant[128];

            public unsafe string tenant
            {
                set
                {
                    fixed (byte* _text = this._tenant)
                    {
                        var text = System.Text.Encoding.UTF8.GetBytes(value);
                        // Same rule as the email field, since the tenant buffer is also 128 bytes:
                        // at most 127 bytes are copied, then a zero.
                        var length = Math.Min(text.Length, VIDYO_CLIENT_MAX_TENANT_ADDRESS_SIZE - 1);
                        NativeCalls.memcpy(_text, text, (IntPtr)length);
                        _text[length] = 0;
                    }
                }
            }
            private fixed byte _language[6];

            public unsafe string language
            {
                set
                {
                    fixed (byte* _text = this._language)
                    {
                        var text = System.Text.Encoding.UTF8.GetBytes(value);
                        // Only five bytes fit before the terminator. A value like "en-US" is
                        // copied whole, while "en-US-x" is cut to its first five bytes before the
                        // zero.
                        var length = Math.Min(text.Length, VIDYO_CLIENT_LANGUAGE_CODE_SIZE - 1);
                        NativeCalls.memcpy(_text, text, (IntPtr)length);
                        _text[length] = 0;
                    }
                }
            }

            /// <summary>
            /// Unlike the private string buffers above, these are public fields, readable and
            /// writable directly on a record.
            /// </summary>
            public VidyoClientMemberStatus memberStatus;
            public VidyoClientMemberMode memberMode;
            [MarshalAs(UnmanagedType.I1)]public bool canCallDirect;
            [MarshalAs(UnmanagedType.I1)]public bool canJoinMeeting;
            public VidyoClientRoomStatus roomStatus;
            /// <summary>
            /// The room struct is embedded inline, not by pointer, so its URL and PIN buffers count
            /// toward this record's size.
            /// </summary>
            public VidyoClientRoomMode roomMode;
            [MarshalAs(UnmanagedType.I1)]public bool canControl;
            [MarshalAs(UnmanagedType.I1)]public bool isInMyContacts;
            [MarshalAs(UnmanagedType.I1)]public bool audio;
            [MarshalAs(UnmanagedType.I1)]public bool video;
            [MarshalAs(UnmanagedType.I1)]public bool appShare;
        }

        /// <summary>
        /// Explicit layout overlays both reply variants at offset 0. Each variant begins with
        /// typeRequest, error, httpStatusCode and requestId in that order, so those fields read the
        /// same through either member. The larger search member sets the union's size.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct VidyoClientOutEventPortalService
        {
            [FieldOffset(0)]
            public VidyoClientOutEventPortalServiceDirectCall directCall;
            [FieldOffset(0)]
            public VidyoClientOutEventPortalServiceSearch search;
        }

        public struct VidyoClientOutEventPortalServiceDirectCall
        {
            public VidyoClientPortalServiceTypeRequest typeRequest;
            public VGUClientLogic.Vidyo32.VidyoClientError error;
            public uint httpStatusCode;
            public uint requestId;
        }
        public unsafe struct VidyoClientOutEventPortalServiceSearch
        {
            public VidyoClientPortalServiceTypeRequest typeRequest;
            public VGUClientLogic.Vidyo32.VidyoClientError error;
            public uint httpStatusCode;
            public uint requestId;
            public uint total;
            public uint start;
            public uint numEntries;
            public int result;
            /// <summary>
            /// Ten account records inline: VIDYO_CLIENT_PORTAL_SEARCH_SIZE ×
            /// VIDYO_CLIENT_ACCOUNT_DATA_SIZE = 10 × 1164 = 11640 bytes.
            /// </summary>
            private fixed byte _accountData[11640];
        }

        public struct VidyoClientOutEventPreview
        {
            public VGUClientLogic.Vidyo32.VidyoClientPreviewMode previewMode;
        }

        //Offline mode
        public struct VidyoClientInEventSetOffline
        {
            /// <summary>
            /// U1 stores the flag as a single unsigned byte, so the whole struct is one byte long.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)] public bool offline;
        }

        /// <summary>
        /// The same overlay idea as the reply union. Both request kinds start at offset 0 with
        /// typeRequest then requestId, so those two fields sit in the same place whichever member
        /// was filled.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct VidyoClientInEventPortalService
        {
            [FieldOffset(0)]
            public VidyoClientPortalServiceDirectCall directCall;
            [FieldOffset(0)]
            public VidyoClientPortalServiceSearchRequest search;
        }
        /// <summary>
        /// Direct Call
        /// </summary>
        public unsafe struct VidyoClientPortalServiceDirectCall
        {
            public VidyoClientPortalServiceTypeRequest typeRequest;
            public uint requestId;
            public VidyoClientPortalServiceEntityType entityType;

            private fixed byte _entityID[129];

            public unsafe string entityID
            {
                set
                {
                    fixed (byte* _text = this._entityID)
                    {
                        var text = Encoding.UTF8.GetBytes(value);
                        NativeCalls.memcpy(_text, text, (IntPtr)text.Length);
                        _text[text.Length] = 0;
                    }
                }
            }
            private fixed byte _legacyID[129];

            public unsafe string legacyID
            {
                set
                {
                    fixed (byte* _text = this._legacyID)
                    {
                        var text = Encoding.UTF8.GetBytes(value);
                        NativeCalls.memcpy(_text, text, (IntPtr)text.Length);
                        _text[text.Length] = 0;
                    }
                }
            }

            /// <summary>
            /// Three one-byte flags closing the call request, placed after the two 129-byte ID
            /// buffers.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)]public bool muteCamera;
            [MarshalAs(UnmanagedType.U1)]public bool muteMicrophone;
            [MarshalAs(UnmanagedType.U1)]public bool muteSpeaker;
        }

        /// <summary>
        /// Search for users and rooms
        /// </summary>
        public unsafe struct VidyoClientPortalServiceSearchRequest
        {
            public VidyoClientPortalServiceTypeRequest typeRequest;
            public uint requestId;
            public uint start;
            public uint limit;
            public VidyoClientPortalServiceSearchBy searchBy;
            public VidyoClientPortalServiceSortOrder sortOrder;

            private fixed byte _searchString[128];

            public unsafe string searchString
            {
                set
                {
                    fixed (byte* _text = this._searchString)
                    {
                        var text = Encoding.UTF8.GetBytes(value);
                        // At most 127 bytes are copied. A 127-byte query fills indexes 0 to 126
                        // and the zero goes in index 127, the buffer's last byte.
                        var length = Math.Min(text.Length, 128 - 1);
                        NativeCalls.memcpy(_text, text, (IntPtr)length);
                        _text[length] = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Calls into the Vidyo API
        /// </summary>
        public static unsafe bool PostEvent(VGUClientLogic.Vidyo32.VidyoClientInEvent e, void* param, int paramSize)
        {       
            // Hands the caller's pointer on unchanged as an IntPtr. The caller must keep the
            // memory fixed or on the stack for the whole call. A nonzero native result becomes
            // true and zero becomes false.
            return VGUClientLogic.Vidyo32.VidyoClientSendEvent(e, (IntPtr)param, paramSize) != 0;
        }

        public static unsafe uint SendRequest(VGUClientLogic.Vidyo32.VidyoClientRequest request, void* param, int paramSize)
        {
            // Unlike PostEvent, returns the native result as the raw uint, without turning it into
            // a bool.
            return VGUClientLogic.Vidyo32.VidyoClientSendRequest(request, (IntPtr)param, paramSize);
        }
    }
}
