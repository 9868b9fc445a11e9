#pragma warning disable 1591

namespace BRIRONO.DormeRo.Client.Platform.Client.VidyoPortalUserService {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    public partial class VidyoPortalUserService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public event getInviteContentCompletedEventHandler getInviteContentCompleted {
            // Delegates are immutable, so += builds a new combined delegate and stores it in the
            // field; a copy of the old value taken earlier keeps the old subscriber list. Adding
            // null leaves the field unchanged.
            add { getInviteContentCompletedHandler += value; }
            // -= removes the last matching occurrence only, so a handler added twice and removed
            // once still runs once per completion; removing a handler that was never added changes
            // nothing.
            remove { getInviteContentCompletedHandler -= value; }
        }
        
        /// <remarks/>
        public event getRoomProfilesCompletedEventHandler getRoomProfilesCompleted {
            // Subscribing to getRoomProfilesCompleted only changes
            // getRoomProfilesCompletedHandler, not the field of getRoomProfileCompleted below,
            // despite the similar names.
            add { getRoomProfilesCompletedHandler += value; }
            remove { getRoomProfilesCompletedHandler -= value; }
        }
        
        /// <remarks/>
        public event getRoomProfileCompletedEventHandler getRoomProfileCompleted {
            add { getRoomProfileCompletedHandler += value; }
            remove { getRoomProfileCompletedHandler -= value; }
        }
        
        /// <remarks/>
        public event setRoomProfileCompletedEventHandler setRoomProfileCompleted {
            // Each accessor pair must name its own field; if this pointed at another event's
            // field, setRoomProfileCompleted subscribers would be called on that other operation's
            // completion instead.
            add { setRoomProfileCompletedHandler += value; }
            remove { setRoomProfileCompletedHandler -= value; }
        }
        
        /// <remarks/>
        public event removeRoomProfileCompletedEventHandler removeRoomProfileCompleted {
            // When the last handler is removed the field becomes null, so anything invoking it has
            // to tolerate a null delegate.
            add { removeRoomProfileCompletedHandler += value; }
            remove { removeRoomProfileCompletedHandler -= value; }
        }
        
        /// <remarks/>
        public event createModeratorURLCompletedEventHandler createModeratorURLCompleted {
            add { createModeratorURLCompletedHandler += value; }
            remove { createModeratorURLCompletedHandler -= value; }
        }
        
        /// <remarks/>
        public event removeModeratorURLCompletedEventHandler removeModeratorURLCompleted {
            add { removeModeratorURLCompletedHandler += value; }
            remove { removeModeratorURLCompletedHandler -= value; }
        }
        
        /// <remarks/>
        public event getModeratorURLCompletedEventHandler getModeratorURLCompleted {
            // getModeratorURLCompleted and getModeratorURLWithTokenCompleted below are separate
            // events with separate fields; a handler added to one is not called for the other.
            add { getModeratorURLCompletedHandler += value; }
            remove { getModeratorURLCompletedHandler -= value; }
        }
        
        /// <remarks/>
        public event getModeratorURLWithTokenCompletedEventHandler getModeratorURLWithTokenCompleted {
            // Same forwarding pattern: the accessor adds nothing beyond the delegate combine, so
            // order of invocation follows order of subscription.
            add { getModeratorURLWithTokenCompletedHandler += value; }
            remove { getModeratorURLWithTokenCompletedHandler -= value; }
        }
        
        /// <remarks/>
        public event createModeratorPINCompletedEventHandler createModeratorPINCompleted {
            add { createModeratorPINCompletedHandler += value; }
            remove { createModeratorPINCompletedHandler -= value; }
        }
        
        /// <remarks/>
        public event removeModeratorPINCompletedEventHandler removeModeratorPINCompleted {
            add { removeModeratorPINCompletedHandler += value; }
            remove { removeModeratorPINCompletedHandler -= value; }
        }
        
        /// <remarks/>
        public event getConferenceIDCompletedEventHandler getConferenceIDCompleted {
            add { getConferenceIDCompletedHandler += value; }
            remove { getConferenceIDCompletedHandler -= value; }
        }
        
        /// <remarks/>
        public event generateAuthTokenCompletedEventHandler generateAuthTokenCompleted {
            // Handlers subscribed here persist on this client instance until removed, so attaching
            // inside a repeated call path adds one more copy each time and the handler then runs
            // that many times.
            add { generateAuthTokenCompletedHandler += value; }
            remove { generateAuthTokenCompletedHandler -= value; }
        }
        
        /// <remarks/>
        public event createScheduledRoomCompletedEventHandler createScheduledRoomCompleted {
            add { createScheduledRoomCompletedHandler += value; }
            remove { createScheduledRoomCompletedHandler -= value; }
        }
        
        /// <remarks/>
        public event deleteScheduledRoomCompletedEventHandler deleteScheduledRoomCompleted {
            // Paired with createScheduledRoomCompleted above but stored in its own field, so the
            // two can be subscribed independently.
            add { deleteScheduledRoomCompletedHandler += value; }
            remove { deleteScheduledRoomCompletedHandler -= value; }
        }
        
        /// <remarks/>
        public event getPortalFeaturesCompletedEventHandler getPortalFeaturesCompleted {
            add { getPortalFeaturesCompletedHandler += value; }
            remove { getPortalFeaturesCompletedHandler -= value; }
        }
        
        /// <remarks/>
        public event setEndpointDetailsCompletedEventHandler setEndpointDetailsCompleted {
            add { setEndpointDetailsCompletedHandler += value; }
            remove { setEndpointDetailsCompletedHandler -= value; }
        }
        
        /// <remarks/>
        public event getActiveSessionsCompletedEventHandler getActiveSessionsCompleted {
            // Subscribing here alone has no effect on logoutAllOtherSessionsCompleted; each
            // operation's completion reaches only the handlers in its own field.
            add { getActiveSessionsCompletedHandler += value; }
            remove { getActiveSessionsCompletedHandler -= value; }
        }
        
        /// <remarks/>
        public event logoutAllOtherSessionsCompletedEventHandler logoutAllOtherSessionsCompleted {
            add { logoutAllOtherSessionsCompletedHandler += value; }
            remove { logoutAllOtherSessionsCompletedHandler -= value; }
        }
        
        /// <remarks/>
        public event disconnectConferenceAllCompletedEventHandler disconnectConferenceAllCompleted {
            add { disconnectConferenceAllCompletedHandler += value; }
            remove { disconnectConferenceAllCompletedHandler -= value; }
        }
        
        /// <remarks/>
        public event muteAudioServerAllCompletedEventHandler muteAudioServerAllCompleted {
            // The four mute events (audio and video, server and client) each have their own field;
            // for example, a handler on muteAudioServerAllCompleted is not run when
            // muteAudioClientAllCompleted completes.
            add { muteAudioServerAllCompletedHandler += value; }
            remove { muteAudioServerAllCompletedHandler -= value; }
        }

        /// <remarks/>
        public event muteAudioClientAllCompletedEventHandler muteAudioClientAllCompleted {
            add { muteAudioClientAllCompletedHandler += value; }
            remove { muteAudioClientAllCompletedHandler -= value; }
        }

        /// <remarks/>
        public event muteVideoServerAllCompletedEventHandler muteVideoServerAllCompleted {
            add { muteVideoServerAllCompletedHandler += value; }
            remove { muteVideoServerAllCompletedHandler -= value; }
        }

        /// <remarks/>
        public event muteVideoClientAllCompletedEventHandler muteVideoClientAllCompleted {
            add { muteVideoClientAllCompletedHandler += value; }
            remove { muteVideoClientAllCompletedHandler -= value; }
        }

        /// <remarks/>
        public event getOnetimeAccessUrlCompletedEventHandler getOnetimeAccessUrlCompleted {
            // Same add/remove forwarding as the rest; removing the handler here is what stops this
            // client instance from keeping a reference to the subscriber through this event.
            add { getOnetimeAccessUrlCompletedHandler += value; }
            remove { getOnetimeAccessUrlCompletedHandler -= value; }
        }

        /// <remarks/>
        public event getRoomAccessOptionsCompletedEventHandler getRoomAccessOptionsCompleted {
            add { getRoomAccessOptionsCompletedHandler += value; }
            remove { getRoomAccessOptionsCompletedHandler -= value; }
        }

        /// <remarks/>
        public event getPortalPrefixCompletedEventHandler getPortalPrefixCompleted {
            add { getPortalPrefixCompletedHandler += value; }
            remove { getPortalPrefixCompletedHandler -= value; }
        }

        /// <remarks/>
        public event getLoginAndWelcomeBannerCompletedEventHandler getLoginAndWelcomeBannerCompleted {
            // Last event in the class; a new event following this pattern needs its own delegate
            // field with the matching "Handler" name for these accessors to compile.
            add { getLoginAndWelcomeBannerCompletedHandler += value; }
            remove { getLoginAndWelcomeBannerCompletedHandler -= value; }
        }
    }
}

#pragma warning restore 1591
