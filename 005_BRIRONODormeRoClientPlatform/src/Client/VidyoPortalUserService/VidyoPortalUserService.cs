#pragma warning disable 1591

namespace BRIRONO.DormeRo.Client.Platform.Client.VidyoPortalUserService {
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    using System.ComponentModel;
    

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.33440")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="VidyoPortalUserServiceBinding", Namespace="http://portal.vidyo.com/user/v1_1")]
    public partial class VidyoPortalUserService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback logInOperationCompleted;
        
        private System.Threading.SendOrPostCallback linkEndpointOperationCompleted;
        
        private System.Threading.SendOrPostCallback logOutOperationCompleted;

        private System.Threading.SendOrPostCallback myEndpointStatusOperationCompleted;
        
        private System.Threading.SendOrPostCallback searchMyContactsOperationCompleted;
        
        private System.Threading.SendOrPostCallback addToMyContactsOperationCompleted;
        
        private System.Threading.SendOrPostCallback removeFromMyContactsOperationCompleted;
        
        private System.Threading.SendOrPostCallback searchOperationCompleted;
        
        private System.Threading.SendOrPostCallback searchByEntityIDOperationCompleted;
        
        private System.Threading.SendOrPostCallback searchByEmailOperationCompleted;
        
        private System.Threading.SendOrPostCallback getEntityByEntityIDOperationCompleted;
        
        private System.Threading.SendOrPostCallback inviteToConferenceOperationCompleted;
        
        private System.Threading.SendOrPostCallback cancelOutboundCallOperationCompleted;
        
        private System.Threading.SendOrPostCallback joinConferenceOperationCompleted;

        private System.Threading.SendOrPostCallback joinIPCConferenceOperationCompleted;
        
        private System.Threading.SendOrPostCallback directCallOperationCompleted;
        
        private System.Threading.SendOrPostCallback getParticipantsOperationCompleted;
        
        private System.Threading.SendOrPostCallback getLectureModeParticipantsOperationCompleted;
        
        private System.Threading.SendOrPostCallback leaveConferenceOperationCompleted;
        
        private System.Threading.SendOrPostCallback muteAudioOperationCompleted;
        
        private System.Threading.SendOrPostCallback unmuteAudioOperationCompleted;
        
        private System.Threading.SendOrPostCallback startVideoOperationCompleted;

        private System.Threading.SendOrPostCallback stopVideoOperationCompleted;

        private System.Threading.SendOrPostCallback myAccountOperationCompleted;
        
        private System.Threading.SendOrPostCallback createRoomURLOperationCompleted;
        
        private System.Threading.SendOrPostCallback removeRoomURLOperationCompleted;
        
        private System.Threading.SendOrPostCallback createRoomPINOperationCompleted;
        
        private System.Threading.SendOrPostCallback removeRoomPINOperationCompleted;
        
        private System.Threading.SendOrPostCallback createRoomOperationCompleted;
        
        private System.Threading.SendOrPostCallback deleteRoomOperationCompleted;
        
        private System.Threading.SendOrPostCallback updatePasswordOperationCompleted;

        private System.Threading.SendOrPostCallback updateLanguageOperationCompleted;
        
        private System.Threading.SendOrPostCallback lockRoomOperationCompleted;
        
        private System.Threading.SendOrPostCallback unlockRoomOperationCompleted;
        
        private System.Threading.SendOrPostCallback setMemberModeOperationCompleted;
        
        private System.Threading.SendOrPostCallback getRecordingProfilesOperationCompleted;
        
        private System.Threading.SendOrPostCallback startRecordingOperationCompleted;
        
        private System.Threading.SendOrPostCallback getPortalVersionOperationCompleted;
        
        private System.Threading.SendOrPostCallback pauseRecordingOperationCompleted;
        
        private System.Threading.SendOrPostCallback resumeRecordingOperationCompleted;
        
        private System.Threading.SendOrPostCallback stopRecordingOperationCompleted;
        
        private System.Threading.SendOrPostCallback createWebcastURLOperationCompleted;
        
        private System.Threading.SendOrPostCallback createWebcastPINOperationCompleted;
        
        private System.Threading.SendOrPostCallback removeWebcastURLOperationCompleted;
        
        private System.Threading.SendOrPostCallback removeWebcastPINOperationCompleted;
        
        private System.Threading.SendOrPostCallback getWebcastURLOperationCompleted;

        private System.Threading.SendOrPostCallback getUserNameOperationCompleted;

        private System.Threading.SendOrPostCallback getEntityByRoomKeyOperationCompleted;
        
        private System.Threading.SendOrPostCallback getInviteContentOperationCompleted;
        
        private System.Threading.SendOrPostCallback getRoomProfilesOperationCompleted;
        
        private System.Threading.SendOrPostCallback getRoomProfileOperationCompleted;
        
        private System.Threading.SendOrPostCallback setRoomProfileOperationCompleted;
        
        private System.Threading.SendOrPostCallback removeRoomProfileOperationCompleted;
        
        private System.Threading.SendOrPostCallback createModeratorURLOperationCompleted;
        
        private System.Threading.SendOrPostCallback removeModeratorURLOperationCompleted;
        
        private System.Threading.SendOrPostCallback getModeratorURLOperationCompleted;

        private System.Threading.SendOrPostCallback getModeratorURLWithTokenOperationCompleted;
        
        private System.Threading.SendOrPostCallback createModeratorPINOperationCompleted;
        
        private System.Threading.SendOrPostCallback removeModeratorPINOperationCompleted;
        
        private System.Threading.SendOrPostCallback getConferenceIDOperationCompleted;

        private System.Threading.SendOrPostCallback generateAuthTokenOperationCompleted;
        
        private System.Threading.SendOrPostCallback createScheduledRoomOperationCompleted;
        
        private System.Threading.SendOrPostCallback deleteScheduledRoomOperationCompleted;
        
        private System.Threading.SendOrPostCallback getPortalFeaturesOperationCompleted;
        
        private System.Threading.SendOrPostCallback setEndpointDetailsOperationCompleted;

        private System.Threading.SendOrPostCallback getActiveSessionsOperationCompleted;

        private System.Threading.SendOrPostCallback logoutAllOtherSessionsOperationCompleted;
        
        private System.Threading.SendOrPostCallback disconnectConferenceAllOperationCompleted;
        
        private System.Threading.SendOrPostCallback muteAudioServerAllOperationCompleted;
        
        private System.Threading.SendOrPostCallback muteAudioClientAllOperationCompleted;
        
        private System.Threading.SendOrPostCallback muteVideoServerAllOperationCompleted;
        
        private System.Threading.SendOrPostCallback muteVideoClientAllOperationCompleted;
        
        private System.Threading.SendOrPostCallback getOnetimeAccessUrlOperationCompleted;

        private System.Threading.SendOrPostCallback getRoomAccessOptionsOperationCompleted;
        
        private System.Threading.SendOrPostCallback getPortalPrefixOperationCompleted;
        
        private System.Threading.SendOrPostCallback getLoginAndWelcomeBannerOperationCompleted;
        
        private System.Threading.SendOrPostCallback getUserAccountTypeOperationCompleted;
        
        private System.Threading.SendOrPostCallback startLectureModeOperationCompleted;
        
        private System.Threading.SendOrPostCallback stopLectureModeOperationCompleted;
        
        private System.Threading.SendOrPostCallback raiseHandOperationCompleted;
        
        private System.Threading.SendOrPostCallback unraiseHandOperationCompleted;
        
        private System.Threading.SendOrPostCallback dismissRaisedHandOperationCompleted;
        
        private System.Threading.SendOrPostCallback dismissAllRaisedHandOperationCompleted;
        
        private System.Threading.SendOrPostCallback setPresenterOperationCompleted;
        
        private System.Threading.SendOrPostCallback removePresenterOperationCompleted;
        
        private System.Threading.SendOrPostCallback getVidyoReplayLibraryOperationCompleted;

        private System.Threading.SendOrPostCallback whatIsMyIPAddressOperationCompleted;

        private System.Threading.SendOrPostCallback getChangePasswordHtmlUrlWithTokenOperationCompleted;

        private System.Threading.SendOrPostCallback getPINLengthRangeOperationCompleted;

        private bool useDefaultCredentialsSetExplicitly;
        
        /// <remarks/>
        public VidyoPortalUserService() {
            this.useDefaultCredentialsSetExplicitly = true;
        }
        
        /// <remarks/>
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        /// <remarks/>
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <remarks/>
        public event logInCompletedEventHandler logInCompleted;
        
        /// <remarks/>
        public event linkEndpointCompletedEventHandler linkEndpointCompleted;
        
        /// <remarks/>
        public event logOutCompletedEventHandler logOutCompleted;

        /// <remarks/>
        public event myEndpointStatusCompletedEventHandler myEndpointStatusCompleted;
        
        /// <remarks/>
        public event searchMyContactsCompletedEventHandler searchMyContactsCompleted;
        
        /// <remarks/>
        public event addToMyContactsCompletedEventHandler addToMyContactsCompleted;
        
        /// <remarks/>
        public event removeFromMyContactsCompletedEventHandler removeFromMyContactsCompleted;
        
        /// <remarks/>
        public event searchCompletedEventHandler searchCompleted;
        
        /// <remarks/>
        public event searchByEntityIDCompletedEventHandler searchByEntityIDCompleted;
        
        /// <remarks/>
        public event searchByEmailCompletedEventHandler searchByEmailCompleted;
        
        /// <remarks/>
        public event getEntityByEntityIDCompletedEventHandler getEntityByEntityIDCompleted;

        /// <remarks/>
        public event inviteToConferenceCompletedEventHandler inviteToConferenceCompleted;

        /// <remarks/>
        public event cancelOutboundCallCompletedEventHandler cancelOutboundCallCompleted;

        /// <remarks/>
        public event joinConferenceCompletedEventHandler joinConferenceCompleted;

        /// <remarks/>
        public event joinIPCConferenceCompletedEventHandler joinIPCConferenceCompleted;

        /// <remarks/>
        public event directCallCompletedEventHandler directCallCompleted;

        /// <remarks/>
        public event getParticipantsCompletedEventHandler getParticipantsCompleted;

        /// <remarks/>
        public event getLectureModeParticipantsCompletedEventHandler getLectureModeParticipantsCompleted;
    }
}

#pragma warning restore 1591
