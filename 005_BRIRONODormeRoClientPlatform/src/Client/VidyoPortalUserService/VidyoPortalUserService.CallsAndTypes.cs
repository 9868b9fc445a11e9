#pragma warning disable 1591

// The members of the generated portal client that its other parts use: the backing fields of the
// events with accessors, the web methods the client calls, the handler delegates and the data types.
namespace BRIRONO.DormeRo.Client.Platform.Client.VidyoPortalUserService {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;


    public partial class VidyoPortalUserService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        private leaveConferenceCompletedEventHandler leaveConferenceCompletedHandler;

        private muteAudioCompletedEventHandler muteAudioCompletedHandler;

        private unmuteAudioCompletedEventHandler unmuteAudioCompletedHandler;

        private startVideoCompletedEventHandler startVideoCompletedHandler;

        private stopVideoCompletedEventHandler stopVideoCompletedHandler;

        private myAccountCompletedEventHandler myAccountCompletedHandler;

        private createRoomURLCompletedEventHandler createRoomURLCompletedHandler;

        private removeRoomURLCompletedEventHandler removeRoomURLCompletedHandler;

        private createRoomPINCompletedEventHandler createRoomPINCompletedHandler;

        private removeRoomPINCompletedEventHandler removeRoomPINCompletedHandler;

        private createRoomCompletedEventHandler createRoomCompletedHandler;

        private deleteRoomCompletedEventHandler deleteRoomCompletedHandler;

        private updatePasswordCompletedEventHandler updatePasswordCompletedHandler;

        private updateLanguageCompletedEventHandler updateLanguageCompletedHandler;

        private lockRoomCompletedEventHandler lockRoomCompletedHandler;

        private unlockRoomCompletedEventHandler unlockRoomCompletedHandler;

        private setMemberModeCompletedEventHandler setMemberModeCompletedHandler;

        private getRecordingProfilesCompletedEventHandler getRecordingProfilesCompletedHandler;

        private startRecordingCompletedEventHandler startRecordingCompletedHandler;

        private getPortalVersionCompletedEventHandler getPortalVersionCompletedHandler;

        private pauseRecordingCompletedEventHandler pauseRecordingCompletedHandler;

        private resumeRecordingCompletedEventHandler resumeRecordingCompletedHandler;

        private stopRecordingCompletedEventHandler stopRecordingCompletedHandler;

        private createWebcastURLCompletedEventHandler createWebcastURLCompletedHandler;

        private createWebcastPINCompletedEventHandler createWebcastPINCompletedHandler;

        private removeWebcastURLCompletedEventHandler removeWebcastURLCompletedHandler;

        private removeWebcastPINCompletedEventHandler removeWebcastPINCompletedHandler;

        private getWebcastURLCompletedEventHandler getWebcastURLCompletedHandler;

        private getUserNameCompletedEventHandler getUserNameCompletedHandler;

        private getEntityByRoomKeyCompletedEventHandler getEntityByRoomKeyCompletedHandler;

        private getInviteContentCompletedEventHandler getInviteContentCompletedHandler;

        private getRoomProfilesCompletedEventHandler getRoomProfilesCompletedHandler;

        private getRoomProfileCompletedEventHandler getRoomProfileCompletedHandler;

        private setRoomProfileCompletedEventHandler setRoomProfileCompletedHandler;

        private removeRoomProfileCompletedEventHandler removeRoomProfileCompletedHandler;

        private createModeratorURLCompletedEventHandler createModeratorURLCompletedHandler;

        private removeModeratorURLCompletedEventHandler removeModeratorURLCompletedHandler;

        private getModeratorURLCompletedEventHandler getModeratorURLCompletedHandler;

        private getModeratorURLWithTokenCompletedEventHandler getModeratorURLWithTokenCompletedHandler;

        private createModeratorPINCompletedEventHandler createModeratorPINCompletedHandler;

        private removeModeratorPINCompletedEventHandler removeModeratorPINCompletedHandler;

        private getConferenceIDCompletedEventHandler getConferenceIDCompletedHandler;

        private generateAuthTokenCompletedEventHandler generateAuthTokenCompletedHandler;

        private createScheduledRoomCompletedEventHandler createScheduledRoomCompletedHandler;

        private deleteScheduledRoomCompletedEventHandler deleteScheduledRoomCompletedHandler;

        private getPortalFeaturesCompletedEventHandler getPortalFeaturesCompletedHandler;

        private setEndpointDetailsCompletedEventHandler setEndpointDetailsCompletedHandler;

        private getActiveSessionsCompletedEventHandler getActiveSessionsCompletedHandler;

        private logoutAllOtherSessionsCompletedEventHandler logoutAllOtherSessionsCompletedHandler;

        private disconnectConferenceAllCompletedEventHandler disconnectConferenceAllCompletedHandler;

        private muteAudioServerAllCompletedEventHandler muteAudioServerAllCompletedHandler;

        private muteAudioClientAllCompletedEventHandler muteAudioClientAllCompletedHandler;

        private muteVideoServerAllCompletedEventHandler muteVideoServerAllCompletedHandler;

        private muteVideoClientAllCompletedEventHandler muteVideoClientAllCompletedHandler;

        private getOnetimeAccessUrlCompletedEventHandler getOnetimeAccessUrlCompletedHandler;

        private getRoomAccessOptionsCompletedEventHandler getRoomAccessOptionsCompletedHandler;

        private getPortalPrefixCompletedEventHandler getPortalPrefixCompletedHandler;

        private getLoginAndWelcomeBannerCompletedEventHandler getLoginAndWelcomeBannerCompletedHandler;

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("search", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("SearchResponse", Namespace="http://portal.vidyo.com/user/v1_1")]
        public SearchResponse search([System.Xml.Serialization.XmlElementAttribute(Namespace="http://portal.vidyo.com/user/v1_1")] SearchRequest SearchRequest) {
            object[] results = this.Invoke("search", new object[] {
                        SearchRequest});
            return ((SearchResponse)(results[0]));
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("searchByEmail", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("SearchByEmailResponse", Namespace="http://portal.vidyo.com/user/v1_1")]
        public SearchByEmailResponse searchByEmail([System.Xml.Serialization.XmlElementAttribute(Namespace="http://portal.vidyo.com/user/v1_1")] SearchByEmailRequest SearchByEmailRequest) {
            object[] results = this.Invoke("searchByEmail", new object[] {
                        SearchByEmailRequest});
            return ((SearchByEmailResponse)(results[0]));
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("joinConference", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("JoinConferenceResponse", Namespace="http://portal.vidyo.com/user/v1_1")]
        public JoinConferenceResponse joinConference([System.Xml.Serialization.XmlElementAttribute(Namespace="http://portal.vidyo.com/user/v1_1")] JoinConferenceRequest JoinConferenceRequest) {
            object[] results = this.Invoke("joinConference", new object[] {
                        JoinConferenceRequest});
            return ((JoinConferenceResponse)(results[0]));
        }

        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }

    /// <remarks/>
    public delegate void addToMyContactsCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void cancelOutboundCallCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void createModeratorPINCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void createModeratorURLCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void createRoomCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void createRoomPINCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void createRoomURLCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void createScheduledRoomCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void createWebcastPINCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void createWebcastURLCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void deleteRoomCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void deleteScheduledRoomCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void directCallCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void disconnectConferenceAllCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void generateAuthTokenCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void getActiveSessionsCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void getConferenceIDCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void getEntityByEntityIDCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void getEntityByRoomKeyCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void getInviteContentCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void getLectureModeParticipantsCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void getLoginAndWelcomeBannerCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void getModeratorURLCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void getModeratorURLWithTokenCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void getOnetimeAccessUrlCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void getParticipantsCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void getPortalFeaturesCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void getPortalPrefixCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void getPortalVersionCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void getRecordingProfilesCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void getRoomAccessOptionsCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void getRoomProfileCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void getRoomProfilesCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void getUserNameCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void getWebcastURLCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void inviteToConferenceCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void joinConferenceCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void joinIPCConferenceCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void leaveConferenceCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void linkEndpointCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void lockRoomCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void logInCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void logOutCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void logoutAllOtherSessionsCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void muteAudioCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void muteAudioClientAllCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void muteAudioServerAllCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void muteVideoClientAllCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void muteVideoServerAllCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void myAccountCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void myEndpointStatusCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void pauseRecordingCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void removeFromMyContactsCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void removeModeratorPINCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void removeModeratorURLCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void removeRoomPINCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void removeRoomProfileCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void removeRoomURLCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void removeWebcastPINCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void removeWebcastURLCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void resumeRecordingCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void searchCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void searchByEmailCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void searchByEntityIDCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void searchMyContactsCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void setEndpointDetailsCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void setMemberModeCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void setRoomProfileCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void startRecordingCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void startVideoCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void stopRecordingCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void stopVideoCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void unlockRoomCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void unmuteAudioCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void updateLanguageCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    public delegate void updatePasswordCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://portal.vidyo.com/user/v1_1")]
    public enum EntityType {
        Member,
        Room,
        Legacy,
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://portal.vidyo.com/user/v1_1")]
    public enum sortDir {
        ASC,
        DESC,
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://portal.vidyo.com/user/v1_1")]
    public enum BoolResponseCodeType {
        OK,
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://portal.vidyo.com/user/v1_1", IncludeInSchema=false)]
    public enum ItemChoiceType1 {
        conferenceID,
        extension,
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://portal.vidyo.com/user/v1_1")]
    public partial class Filter {
        public string query;
        public EntityType EntityType;
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool EntityTypeSpecified;
        public int limit;
        public string sortBy;
        public sortDir dir;
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://portal.vidyo.com/user/v1_1")]
    public partial class Entity {
        public string entityID;
        public string displayName;
        public string extension;
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://portal.vidyo.com/user/v1_1")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://portal.vidyo.com/user/v1_1", IsNullable=false)]
    public partial class SearchRequest {
        public Filter Filter;
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://portal.vidyo.com/user/v1_1")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://portal.vidyo.com/user/v1_1", IsNullable=false)]
    public partial class SearchResponse {
        [System.Xml.Serialization.XmlElementAttribute("Entity")]
        public Entity[] Entity;
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://portal.vidyo.com/user/v1_1")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://portal.vidyo.com/user/v1_1", IsNullable=false)]
    public partial class SearchByEmailRequest {
        public string emailAddress;
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://portal.vidyo.com/user/v1_1")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://portal.vidyo.com/user/v1_1", IsNullable=false)]
    public partial class SearchByEmailResponse {
        [System.Xml.Serialization.XmlElementAttribute("Entity")]
        public Entity[] Entity;
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://portal.vidyo.com/user/v1_1")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://portal.vidyo.com/user/v1_1", IsNullable=false)]
    public partial class JoinConferenceRequest {
        [System.Xml.Serialization.XmlElementAttribute("conferenceID", typeof(string))]
        [System.Xml.Serialization.XmlElementAttribute("extension", typeof(string))]
        [System.Xml.Serialization.XmlChoiceIdentifierAttribute("ItemElementName")]
        public string Item;
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public ItemChoiceType1 ItemElementName;
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://portal.vidyo.com/user/v1_1")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://portal.vidyo.com/user/v1_1", IsNullable=false)]
    public partial class JoinConferenceResponse {
        public BoolResponseCodeType OK;
    }
}
#pragma warning restore 1591
