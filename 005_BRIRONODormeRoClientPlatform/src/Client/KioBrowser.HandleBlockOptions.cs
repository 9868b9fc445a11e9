using System.Drawing;

using BRIRONO.DormeRo.Client.Platform.Shared;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
   internal partial class KioBrowser
   {
      /// <summary>
      /// Applies an ACL's block options to a URL that one of its rules blocks: logs it and shows
      /// the block message (with the URL, and the parameter when one is given) as the options
      /// say. True when the URL stays blocked, false when the options say not to block.
      /// </summary>
      internal static bool HandleBlockOptions<T>(KioUrlACLBase<T> acl, string url, string paramName = null, string paramValue = null)
      {
         string detail = url + (paramName != null ? " (" + paramName + ": " + paramValue + ")" : "");
         return HandleBlockOptions((KioSettings.Security.ProtocolACL.AclOptions)acl.options, acl.blockMsg, detail);
      }

      /// <summary>
      /// The same for the protocol list, whose options have the same bits as the URL lists'.
      /// </summary>
      internal static bool HandleBlockOptions(KioSettings.Security.ProtocolACL.AclOptions opt, string blockMsg, string detail)
      {
         if ((opt & KioSettings.Security.ProtocolACL.AclOptions.LogBlocked) != 0)
            Log.Warn(blockMsg + ": " + detail, _aclThrottle);
         if ((opt & KioSettings.Security.ProtocolACL.AclOptions.ShowBlockMsg) != 0)
            KioMessageControl.ShowMessage((opt & KioSettings.Security.ProtocolACL.AclOptions.ShowUrlInBlockMsg) != 0 ? blockMsg + ": " + detail : blockMsg, Color.FromArgb(120, 120, 000));
         return (opt & KioSettings.Security.ProtocolACL.AclOptions.NoBlock) == 0;
      }
   }
}
