#pragma warning disable 1591

namespace BRIRONO.DormeRo.Client.Platform.Client.VidyoPortalUserService {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    public partial class VidyoPortalUserService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public event getInviteContentCompletedEventHandler getInviteContentCompleted {
            // Each subscription adds one entry to the invocation list. Adding the same handler
            // twice makes it run twice when the call completes.
            add { iw += value; }
            // Removing drops only the last matching entry. Removing a handler that was never added
            // leaves the list unchanged and throws nothing.
            remove { iw -= value; }
        }
        
        /// <remarks/>
        public event getRoomProfilesCompletedEventHandler getRoomProfilesCompleted {
            // Like every accessor pair below, these go through a field of their own. Subscribing
            // to one operation's completion never hears another operation's results.
            add { ix += value; }
            remove { ix -= value; }
        }
        
        /// <remarks/>
        public event getRoomProfileCompletedEventHandler getRoomProfileCompleted {
            add { iy += value; }
            remove { iy -= value; }
        }
        
        /// <remarks/>
        public event setRoomProfileCompletedEventHandler setRoomProfileCompleted {
            // A handler can be added here before or after the async set call starts. Only handlers
            // present when completion is raised are invoked.
            add { iz += value; }
            remove { iz -= value; }
        }
        
        /// <remarks/>
        public event removeRoomProfileCompletedEventHandler removeRoomProfileCompleted {
            // If the last handler is removed, the combined delegate becomes null. Any code raising
            // this event must check for null first.
            add { jb += value; }
            remove { jb -= value; }
        }
        
        /// <remarks/>
        public event createModeratorURLCompletedEventHandler createModeratorURLCompleted {
            add { jc += value; }
            remove { jc -= value; }
        }
        
        /// <remarks/>
        public event removeModeratorURLCompletedEventHandler removeModeratorURLCompleted {
            add { jd += value; }
            remove { jd -= value; }
        }
        
        /// <remarks/>
        public event getModeratorURLCompletedEventHandler getModeratorURLCompleted {
            add { je += value; }
            remove { je -= value; }
        }
        
        /// <remarks/>
        public event getModeratorURLWithTokenCompletedEventHandler getModeratorURLWithTokenCompleted {
            add { jf += value; }
            remove { jf -= value; }
        }
        
        /// <remarks/>
        public event createModeratorPINCompletedEventHandler createModeratorPINCompleted {
            add { jg += value; }
            remove { jg -= value; }
        }
        
        /// <remarks/>
        public event removeModeratorPINCompletedEventHandler removeModeratorPINCompleted {
            add { jh += value; }
            remove { jh -= value; }
        }
        
        /// <remarks/>
        public event getConferenceIDCompletedEventHandler getConferenceIDCompleted {
            add { ji += value; }
            remove { ji -= value; }
        }
        
        /// <remarks/>
        public event generateAuthTokenCompletedEventHandler generateAuthTokenCompleted {
            // Handlers attached here receive the generated token through the completion arguments,
            // so every subscriber sees the same result object.
            add { jj += value; }
            remove { jj -= value; }
        }
        
        /// <remarks/>
        public event createScheduledRoomCompletedEventHandler createScheduledRoomCompleted {
            add { jk += value; }
            remove { jk -= value; }
        }
        
        /// <remarks/>
        public event deleteScheduledRoomCompletedEventHandler deleteScheduledRoomCompleted {
            add { jl += value; }
            remove { jl -= value; }
        }
        
        /// <remarks/>
        public event getPortalFeaturesCompletedEventHandler getPortalFeaturesCompleted {
            add { jm += value; }
            remove { jm -= value; }
        }
        
        /// <remarks/>
        public event setEndpointDetailsCompletedEventHandler setEndpointDetailsCompleted {
            add { jn += value; }
            remove { jn -= value; }
        }
        
        /// <remarks/>
        public event getActiveSessionsCompletedEventHandler getActiveSessionsCompleted {
            add { jo += value; }
            remove { jo -= value; }
        }
        
        /// <remarks/>
        public event logoutAllOtherSessionsCompletedEventHandler logoutAllOtherSessionsCompleted {
            // Because completion handlers are plain multicast delegates, one handler that throws
            // stops the handlers after it from running.
            add { jp += value; }
            remove { jp -= value; }
        }
        
        /// <remarks/>
        public event disconnectConferenceAllCompletedEventHandler disconnectConferenceAllCompleted {
            add { jq += value; }
            remove { jq -= value; }
        }
        
        /// <remarks/>
        public event muteAudioServerAllCompletedEventHandler muteAudioServerAllCompleted {
            add { jr += value; }
            remove { jr -= value; }
        }

        /// <remarks/>
        public event muteAudioClientAllCompletedEventHandler muteAudioClientAllCompleted {
            // This accessor uses its own field, separate from the server-side mute event above, so
            // the client and server mute completions are raised independently.
            add { jt += value; }
            remove { jt -= value; }
        }

        /// <remarks/>
        public event muteVideoServerAllCompletedEventHandler muteVideoServerAllCompleted {
            add { ju += value; }
            remove { ju -= value; }
        }

        /// <remarks/>
        public event muteVideoClientAllCompletedEventHandler muteVideoClientAllCompleted {
            add { jv += value; }
            remove { jv -= value; }
        }

        /// <remarks/>
        public event getOnetimeAccessUrlCompletedEventHandler getOnetimeAccessUrlCompleted {
            add { jw += value; }
            remove { jw -= value; }
        }

        /// <remarks/>
        public event getRoomAccessOptionsCompletedEventHandler getRoomAccessOptionsCompleted {
            add { jx += value; }
            remove { jx -= value; }
        }

        /// <remarks/>
        public event getPortalPrefixCompletedEventHandler getPortalPrefixCompleted {
            add { jy += value; }
            remove { jy -= value; }
        }

        /// <remarks/>
        public event getLoginAndWelcomeBannerCompletedEventHandler getLoginAndWelcomeBannerCompleted {
            // The accessors have no locking of their own. Calls that add and remove handlers at
            // the same moment from different threads are not ordered with respect to each other.
            add { jz += value; }
            remove { jz -= value; }
        }
    }
}

#pragma warning restore 1591
