/*
 * Supplies Collapsed and Visible, in that order, as the two values of the BooleanConverter base.
 */
using System.Windows;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    public sealed class InvertedBooleanToVisibilityConverter : BooleanConverter<Visibility>
    {
        public InvertedBooleanToVisibilityConverter()
            : base(Visibility.Collapsed, Visibility.Visible)
        {
        }
    }
}
