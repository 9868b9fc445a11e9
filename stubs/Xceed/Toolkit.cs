// Stand-in for Xceed's Extended WPF Toolkit: the controls and message box the config tool uses,
// as plain WPF controls (the message box style only changes the look, so the system box is shown).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public static class MessageBox
    {
        public static MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button, MessageBoxImage icon, Style messageBoxStyle)
        {
            return System.Windows.MessageBox.Show(owner, messageText, caption, button, icon);
        }

        public static MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, Style messageBoxStyle)
        {
            return System.Windows.MessageBox.Show(owner, messageText, caption, button, icon, defaultResult);
        }
    }

    /// <summary>A text box holding a whole number.</summary>
    public class IntegerUpDown : TextBox
    {
    }

    /// <summary>A text box holding a date and time.</summary>
    public class DateTimeUpDown : TextBox
    {
    }
}
