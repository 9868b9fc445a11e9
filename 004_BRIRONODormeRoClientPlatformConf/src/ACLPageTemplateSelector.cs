/*
 * Chooses a WPF data template for an access-list page entry. The item is tested against four
 * closed generic PageEntry types in turn: browsing, scripting, popup and device. The first match
 * returns its template property. Any other item, including null, gets UIDefaultPageTemplate. A
 * property that was never set returns null.
 */
using System.Windows;
using System.Windows.Controls;

using BRIRONO.DormeRo.Client.Platform.Shared;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
	public class ACLPageTemplateSelector : DataTemplateSelector
	{
		public DataTemplate BrowsingACLPageTemplate { get; set; }
		public DataTemplate ScriptingACLPageTemplate { get; set; }
		public DataTemplate PopupACLPageTemplate { get; set; }
		public DataTemplate DeviceACLPageTemplate { get; set; }
		public DataTemplate UIDefaultPageTemplate { get; set; }

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			// The checks run in this order and the first match wins. Because the test uses "as", a
			// subclass of one of these entry types also matches.
			KioUrlACLBase<KioBrowsingACLBase.AclActions>.PageEntry browsingEntry = item as KioUrlACLBase<KioBrowsingACLBase.AclActions>.PageEntry;
			if (browsingEntry != null)
			{
				return BrowsingACLPageTemplate;
			}

			KioUrlACLBase<KioScriptingUrlACL.AclActions>.PageEntry scriptingEntry = item as KioUrlACLBase<KioScriptingUrlACL.AclActions>.PageEntry;
			if (scriptingEntry != null)
			{
				return ScriptingACLPageTemplate;
			}

			KioUrlACLBase<KioPopupUrlACL.AclActions>.PageEntry popupEntry = item as KioUrlACLBase<KioPopupUrlACL.AclActions>.PageEntry;
			if (popupEntry != null)
			{
				return PopupACLPageTemplate;
			}

			KioUrlACLBase<KioDeviceUrlACL.AclActions>.PageEntry deviceEntry = item as KioUrlACLBase<KioDeviceUrlACL.AclActions>.PageEntry;
			if (deviceEntry != null)
			{
				return DeviceACLPageTemplate;
			}

			return UIDefaultPageTemplate;
		}
	}
}
