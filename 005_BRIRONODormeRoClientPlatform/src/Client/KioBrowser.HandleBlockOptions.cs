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
         var opt = acl.options;
         string detail = url + (paramName != null ? " (" + paramName + ": " + paramValue + ")" : "");
         if ((opt & KioUrlACLBase<T>.AclOptions.LogBlocked) != 0)
            Log.Warn(acl.blockMsg + ": " + detail, _aclThrottle);
         if ((opt & KioUrlACLBase<T>.AclOptions.ShowBlockMsg) != 0)
            KioMessageControl.ShowMessage((opt & KioUrlACLBase<T>.AclOptions.ShowUrlInBlockMsg) != 0 ? acl.blockMsg + ": " + detail : acl.blockMsg, Color.FromArgb(120, 120, 000));
         return (opt & KioUrlACLBase<T>.AclOptions.NoBlock) == 0;
      }
   }
}
