/*
 * Picks a template from the container's resources by the runtime type of the item's Value member.
 * ToolbarControlTypes and ToolbarAction values each get their own named template.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using BRIRONO.DormeRo.Client.Platform.Shared;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
	public class ControlTypeEnumDataTemplateSelector : DataTemplateSelector
	{
		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			FrameworkElement element = container as FrameworkElement;
			dynamic entry = item;
			Type valueType = null;
			if (item != null)
			{
				// Value is bound at run time through dynamic, so an item without a Value member,
				// or with a null Value, throws here.
				valueType = entry.Value.GetType();
			}

			// Stays null when the container is not a FrameworkElement or the value type matches
			// neither case.
			DataTemplate template = null;
			if (element != null && item != null)
			{
				if (valueType == typeof(ToolbarControlTypes))
				{
					// FindResource searches up the element tree and then the application
					// resources, and throws if the key is not found.
					template = element.FindResource("ToolbarControlTypesTemplate") as DataTemplate;
				}
				if (valueType == typeof(ToolbarAction))
				{
					template = element.FindResource("ToolbarActionTemplate") as DataTemplate;
				}
			}
			return template;
		}
	}
}
