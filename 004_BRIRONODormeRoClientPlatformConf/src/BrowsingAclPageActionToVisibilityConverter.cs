/*
 * Gives XAML four converters that need no constructor arguments, each fixing the pair for the
 * generic ACL action converter: Allow becomes Visible or true, Block becomes Collapsed or false,
 * and the Inverted variants swap them.
 */
using System;
using System.Windows;

using static BRIRONO.DormeRo.Client.Platform.Shared.KioBrowsingACLBase;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool {
    #region Visibility

    public sealed class BrowsingAclPageActionToVisibilityConverter : BrowsingAclPageActionConverterBase<Visibility> {
        public BrowsingAclPageActionToVisibilityConverter()
            : base(Visibility.Visible, Visibility.Collapsed) {
        }
    }

    /// <summary>
    /// ConvertBack compares against True, so here Collapsed converts back to Allow and Visible to
    /// Block.
    /// </summary>
    public sealed class InvertedBrowsingAclPageActionToVisibilityConverter : BrowsingAclPageActionConverterBase<Visibility> {
        public InvertedBrowsingAclPageActionToVisibilityConverter()
            : base(Visibility.Collapsed, Visibility.Visible) {
        }
    }

    #endregion
    #region Boolean
    public sealed class BrowsingAclDomainActionToBooleanConverter : BrowsingAclPageActionConverterBase<Boolean> {
        public BrowsingAclDomainActionToBooleanConverter()
            : base(true, false) {
        }
    }
    /// <summary>
    /// Here an unchecked (false) value converts back to Allow.
    /// </summary>
    public sealed class InvertedBrowsingAclDomainActionToBooleanConverter : BrowsingAclPageActionConverterBase<Boolean> {
        public InvertedBrowsingAclDomainActionToBooleanConverter()
            : base(false, true) {
        }
    }
    #endregion
}
