namespace BRIRONO.DormeRo.Client.Platform.Client.VidyoPortalUserService {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;


    public partial class VidyoPortalUserService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public event leaveConferenceCompletedEventHandler leaveConferenceCompleted {
            // Each accessor combines into its own backing delegate, so a handler fires only for
            // its own call. Pointing two events at one field would make either call's completion
            // reach both sets of handlers.
            add { hn += value; }
            // Removing a handler that was never added leaves the delegate unchanged and throws
            // nothing. When the last handler is removed the field becomes null, so whatever raises
            // the event must check for null first.
            remove { hn -= value; }
        }

        /// <remarks/>
        public event muteAudioCompletedEventHandler muteAudioCompleted {
            // Adding the same handler twice makes it run twice for each completion. Each removal
            // takes away only one of those copies, the one added most recently.
            add { ho += value; }
            remove { ho -= value; }
        }

        /// <remarks/>
        public event unmuteAudioCompletedEventHandler unmuteAudioCompleted {
            add { hp += value; }
            remove { hp -= value; }
        }

        /// <remarks/>
        public event startVideoCompletedEventHandler startVideoCompleted {
            add { hq += value; }
            remove { hq -= value; }
        }

        /// <remarks/>
        public event stopVideoCompletedEventHandler stopVideoCompleted {
            add { hr += value; }
            remove { hr -= value; }
        }

        /// <remarks/>
        public event myAccountCompletedEventHandler myAccountCompleted {
            add { hs += value; }
            remove { hs -= value; }
        }

        /// <remarks/>
        public event createRoomURLCompletedEventHandler createRoomURLCompleted {
            add { ht += value; }
            remove { ht -= value; }
        }

        /// <remarks/>
        public event removeRoomURLCompletedEventHandler removeRoomURLCompleted {
            add { hu += value; }
            remove { hu -= value; }
        }

        /// <remarks/>
        public event createRoomPINCompletedEventHandler createRoomPINCompleted {
            add { hv += value; }
            remove { hv -= value; }
        }

        /// <remarks/>
        public event removeRoomPINCompletedEventHandler removeRoomPINCompleted {
            add { hw += value; }
            remove { hw -= value; }
        }

        /// <remarks/>
        public event createRoomCompletedEventHandler createRoomCompleted {
            add { hx += value; }
            remove { hx -= value; }
        }

        /// <remarks/>
        public event deleteRoomCompletedEventHandler deleteRoomCompleted {
            add { hy += value; }
            remove { hy -= value; }
        }

        /// <remarks/>
        public event updatePasswordCompletedEventHandler updatePasswordCompleted {
            add { hz += value; }
            remove { hz -= value; }
        }

        /// <remarks/>
        public event updateLanguageCompletedEventHandler updateLanguageCompleted {
            add { ia += value; }
            remove { ia -= value; }
        }

        /// <remarks/>
        public event lockRoomCompletedEventHandler lockRoomCompleted {
            add { ib += value; }
            remove { ib -= value; }
        }

        /// <remarks/>
        public event unlockRoomCompletedEventHandler unlockRoomCompleted {
            add { ic += value; }
            remove { ic -= value; }
        }

        /// <remarks/>
        public event setMemberModeCompletedEventHandler setMemberModeCompleted {
            // Handlers run in the order they were added, because a combined delegate keeps its
            // invocation list in that order.
            add { ie += value; }
            remove { ie -= value; }
        }

        /// <remarks/>
        public event getRecordingProfilesCompletedEventHandler getRecordingProfilesCompleted {
            add { ig += value; }
            remove { ig -= value; }
        }

        /// <remarks/>
        public event startRecordingCompletedEventHandler startRecordingCompleted {
            add { ih += value; }
            remove { ih -= value; }
        }

        /// <remarks/>
        public event getPortalVersionCompletedEventHandler getPortalVersionCompleted {
            add { ii += value; }
            remove { ii -= value; }
        }

        /// <remarks/>
        public event pauseRecordingCompletedEventHandler pauseRecordingCompleted {
            add { ij += value; }
            remove { ij -= value; }
        }

        /// <remarks/>
        public event resumeRecordingCompletedEventHandler resumeRecordingCompleted {
            add { ik += value; }
            remove { ik -= value; }
        }

        /// <remarks/>
        public event stopRecordingCompletedEventHandler stopRecordingCompleted {
            add { il += value; }
            remove { il -= value; }
        }

        /// <remarks/>
        public event createWebcastURLCompletedEventHandler createWebcastURLCompleted {
            add { im += value; }
            remove { im -= value; }
        }

        /// <remarks/>
        public event createWebcastPINCompletedEventHandler createWebcastPINCompleted {
            add { io += value; }
            remove { io -= value; }
        }

        /// <remarks/>
        public event removeWebcastURLCompletedEventHandler removeWebcastURLCompleted {
            add { ip += value; }
            remove { ip -= value; }
        }

        /// <remarks/>
        public event removeWebcastPINCompletedEventHandler removeWebcastPINCompleted {
            add { iq += value; }
            remove { iq -= value; }
        }

        /// <remarks/>
        public event getWebcastURLCompletedEventHandler getWebcastURLCompleted {
            add { ir += value; }
            remove { ir -= value; }
        }

        /// <remarks/>
        public event getUserNameCompletedEventHandler getUserNameCompleted {
            // A handler left attached keeps its target object reachable for as long as this client
            // lives. Callers that subscribe once per call should unsubscribe after the completion
            // arrives, or later calls will also reach the earlier handlers.
            add { iu += value; }
            remove { iu -= value; }
        }

        /// <remarks/>
        public event getEntityByRoomKeyCompletedEventHandler getEntityByRoomKeyCompleted {
            add { iv += value; }
            remove { iv -= value; }
        }
    }
}
