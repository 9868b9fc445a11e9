/*
 * Exposes one completion event per service operation on a SOAP client built on
 * SoapHttpClientProtocol, covering conference controls, account settings, rooms, recordings and
 * webcasts. Each event has explicit add and remove accessors that only forward the subscriber to
 * the like-named ...Handler member, so every subscriber list lives in those members and not in
 * compiler-generated event fields. Because the events have custom accessors, C# allows only += and
 * -= on them, even inside the class, so any code that notifies subscribers must read the matching
 * ...Handler member. The accessors add no locking, null checks or validation of their own.
 */
namespace BRIRONO.DormeRo.Client.Platform.Client.VidyoPortalUserService {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;


    public partial class VidyoPortalUserService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public event leaveConferenceCompletedEventHandler leaveConferenceCompleted {
            // With delegate combination, adding to an empty (null) list yields just the new
            // handler, and subscribing the same handler twice makes it run twice per notification.
            add { leaveConferenceCompletedHandler += value; }
            // Only the last matching occurrence is taken out; removing a handler that was never
            // added leaves the list unchanged, and removing the sole handler leaves the member
            // null.
            remove { leaveConferenceCompletedHandler -= value; }
        }

        /// <remarks/>
        public event muteAudioCompletedEventHandler muteAudioCompleted {
            add { muteAudioCompletedHandler += value; }
            remove { muteAudioCompletedHandler -= value; }
        }

        /// <remarks/>
        public event unmuteAudioCompletedEventHandler unmuteAudioCompleted {
            // This list is separate from muteAudioCompleted's, so a listener that tracks both
            // muting directions must subscribe to each event.
            add { unmuteAudioCompletedHandler += value; }
            remove { unmuteAudioCompletedHandler -= value; }
        }

        /// <remarks/>
        public event startVideoCompletedEventHandler startVideoCompleted {
            add { startVideoCompletedHandler += value; }
            remove { startVideoCompletedHandler -= value; }
        }

        /// <remarks/>
        public event stopVideoCompletedEventHandler stopVideoCompleted {
            // Like startVideoCompleted, this forwards to its own member, so stop and start
            // subscribers never see each other's notifications.
            add { stopVideoCompletedHandler += value; }
            remove { stopVideoCompletedHandler -= value; }
        }

        /// <remarks/>
        public event myAccountCompletedEventHandler myAccountCompleted {
            add { myAccountCompletedHandler += value; }
            remove { myAccountCompletedHandler -= value; }
        }

        /// <remarks/>
        public event createRoomURLCompletedEventHandler createRoomURLCompleted {
            // The create and remove operations for room URLs and PINs each have their own event,
            // four lists in all across these accessors.
            add { createRoomURLCompletedHandler += value; }
            remove { createRoomURLCompletedHandler -= value; }
        }

        /// <remarks/>
        public event removeRoomURLCompletedEventHandler removeRoomURLCompleted {
            add { removeRoomURLCompletedHandler += value; }
            remove { removeRoomURLCompletedHandler -= value; }
        }

        /// <remarks/>
        public event createRoomPINCompletedEventHandler createRoomPINCompleted {
            add { createRoomPINCompletedHandler += value; }
            remove { createRoomPINCompletedHandler -= value; }
        }

        /// <remarks/>
        public event removeRoomPINCompletedEventHandler removeRoomPINCompleted {
            add { removeRoomPINCompletedHandler += value; }
            remove { removeRoomPINCompletedHandler -= value; }
        }

        /// <remarks/>
        public event createRoomCompletedEventHandler createRoomCompleted {
            // Room creation and deletion are split the same way; a handler attached here receives
            // nothing through deleteRoomCompleted.
            add { createRoomCompletedHandler += value; }
            remove { createRoomCompletedHandler -= value; }
        }

        /// <remarks/>
        public event deleteRoomCompletedEventHandler deleteRoomCompleted {
            add { deleteRoomCompletedHandler += value; }
            remove { deleteRoomCompletedHandler -= value; }
        }

        /// <remarks/>
        public event updatePasswordCompletedEventHandler updatePasswordCompleted {
            add { updatePasswordCompletedHandler += value; }
            remove { updatePasswordCompletedHandler -= value; }
        }

        /// <remarks/>
        public event updateLanguageCompletedEventHandler updateLanguageCompleted {
            add { updateLanguageCompletedHandler += value; }
            remove { updateLanguageCompletedHandler -= value; }
        }

        /// <remarks/>
        public event lockRoomCompletedEventHandler lockRoomCompleted {
            // Lock and unlock notifications are kept apart, so code that mirrors a room's lock
            // state must subscribe to both this event and unlockRoomCompleted.
            add { lockRoomCompletedHandler += value; }
            remove { lockRoomCompletedHandler -= value; }
        }

        /// <remarks/>
        public event unlockRoomCompletedEventHandler unlockRoomCompleted {
            add { unlockRoomCompletedHandler += value; }
            remove { unlockRoomCompletedHandler -= value; }
        }

        /// <remarks/>
        public event setMemberModeCompletedEventHandler setMemberModeCompleted {
            add { setMemberModeCompletedHandler += value; }
            remove { setMemberModeCompletedHandler -= value; }
        }

        /// <remarks/>
        public event getRecordingProfilesCompletedEventHandler getRecordingProfilesCompleted {
            // The recording events below follow the same pattern, with separate lists for
            // profiles, start, pause, resume and stop.
            add { getRecordingProfilesCompletedHandler += value; }
            remove { getRecordingProfilesCompletedHandler -= value; }
        }

        /// <remarks/>
        public event startRecordingCompletedEventHandler startRecordingCompleted {
            add { startRecordingCompletedHandler += value; }
            remove { startRecordingCompletedHandler -= value; }
        }

        /// <remarks/>
        public event getPortalVersionCompletedEventHandler getPortalVersionCompleted {
            add { getPortalVersionCompletedHandler += value; }
            remove { getPortalVersionCompletedHandler -= value; }
        }

        /// <remarks/>
        public event pauseRecordingCompletedEventHandler pauseRecordingCompleted {
            add { pauseRecordingCompletedHandler += value; }
            remove { pauseRecordingCompletedHandler -= value; }
        }

        /// <remarks/>
        public event resumeRecordingCompletedEventHandler resumeRecordingCompleted {
            // Resume has its own list distinct from pauseRecordingCompleted, so a pause/resume
            // pair needs two subscriptions.
            add { resumeRecordingCompletedHandler += value; }
            remove { resumeRecordingCompletedHandler -= value; }
        }

        /// <remarks/>
        public event stopRecordingCompletedEventHandler stopRecordingCompleted {
            add { stopRecordingCompletedHandler += value; }
            remove { stopRecordingCompletedHandler -= value; }
        }

        /// <remarks/>
        public event createWebcastURLCompletedEventHandler createWebcastURLCompleted {
            // The webcast URL and PIN events mirror the room URL and PIN ones: create, remove and
            // get each forward to their own member.
            add { createWebcastURLCompletedHandler += value; }
            remove { createWebcastURLCompletedHandler -= value; }
        }

        /// <remarks/>
        public event createWebcastPINCompletedEventHandler createWebcastPINCompleted {
            add { createWebcastPINCompletedHandler += value; }
            remove { createWebcastPINCompletedHandler -= value; }
        }

        /// <remarks/>
        public event removeWebcastURLCompletedEventHandler removeWebcastURLCompleted {
            add { removeWebcastURLCompletedHandler += value; }
            remove { removeWebcastURLCompletedHandler -= value; }
        }

        /// <remarks/>
        public event removeWebcastPINCompletedEventHandler removeWebcastPINCompleted {
            add { removeWebcastPINCompletedHandler += value; }
            remove { removeWebcastPINCompletedHandler -= value; }
        }

        /// <remarks/>
        public event getWebcastURLCompletedEventHandler getWebcastURLCompleted {
            add { getWebcastURLCompletedHandler += value; }
            remove { getWebcastURLCompletedHandler -= value; }
        }

        /// <remarks/>
        public event getUserNameCompletedEventHandler getUserNameCompleted {
            add { getUserNameCompletedHandler += value; }
            remove { getUserNameCompletedHandler -= value; }
        }

        /// <remarks/>
        public event getEntityByRoomKeyCompletedEventHandler getEntityByRoomKeyCompleted {
            // The last event follows the same forwarding rule as every other accessor here, so the
            // earlier notes on duplicate and absent handlers apply to it as well.
            add { getEntityByRoomKeyCompletedHandler += value; }
            remove { getEntityByRoomKeyCompletedHandler -= value; }
        }
    }
}
