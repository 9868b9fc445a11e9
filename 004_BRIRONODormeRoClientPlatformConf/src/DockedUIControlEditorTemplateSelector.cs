/*
 * Maps a docked UI item to its editor template by its exact runtime type. Null and unrecognised
 * items get UIDefaultTemplate.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using BRIRONO.DormeRo.Client.Platform.Shared;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
	public class DockedUIControlEditorTemplateSelector : DataTemplateSelector
	{
		public DataTemplate UISpacerTemplate { get; set; }
		public DataTemplate UIBrowserTemplate { get; set; }
		public DataTemplate UIToolbarTemplate { get; set; }
		public DataTemplate UIDefaultTemplate { get; set; }

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			if (item == null)
			{
				return UIDefaultTemplate;
			}

			// Types are compared for equality rather than tested with is or as, so a subclass of
			// DockedUISpacer or the others falls through to the default template.
			Type itemType = item.GetType();
			if (itemType == typeof(DockedUISpacer))
			{
				return UISpacerTemplate;
			}
			if (itemType == typeof(DockedUIBrowser))
			{
				return UIBrowserTemplate;
			}
			if (itemType == typeof(DockedUIToolbar))
			{
				return UIToolbarTemplate;
			}

			return UIDefaultTemplate;
		}
	}
}
