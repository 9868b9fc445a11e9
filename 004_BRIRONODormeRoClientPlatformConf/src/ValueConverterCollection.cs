/*
 * A concrete list type with a public parameterless constructor, holding IValueConverter instances,
 * for example as a XAML object element.
 */
using System.Collections.ObjectModel;
using System.Windows.Data;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    public sealed class ValueConverterCollection : Collection<IValueConverter>
    {
        public ValueConverterCollection()
        {
        }
    }
}
