// Stand-in for Xceed's Extended WPF Toolkit: the controls and message box the config tool uses,
// as plain WPF controls (the message box style only changes the look, so the system box is shown).
using System;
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

    /// <summary>A text box holding a value: Value follows what is typed while it parses, and the text shows Value.</summary>
    public abstract class UpDownBase<T> : TextBox where T : struct
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(T?), typeof(UpDownBase<T>),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((UpDownBase<T>)d).ShowValue()));

        public T? Value
        {
            get { return (T?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        protected abstract bool TryParse(string text, out T value);

        bool showing;

        void ShowValue()
        {
            T parsed;
            if (TryParse(Text, out parsed) && Equals(parsed, Value))
                return;
            showing = true;
            Text = Value.HasValue ? Value.Value.ToString() : string.Empty;
            showing = false;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            T parsed;
            if (showing)
                return;
            if (string.IsNullOrWhiteSpace(Text))
                Value = null;
            else if (TryParse(Text, out parsed))
                Value = parsed;
        }
    }

    /// <summary>A text box holding a whole number.</summary>
    public class IntegerUpDown : UpDownBase<int>
    {
        protected override bool TryParse(string text, out int value) { return int.TryParse(text, out value); }
    }

    /// <summary>A text box holding a date and time.</summary>
    public class DateTimeUpDown : UpDownBase<DateTime>
    {
        protected override bool TryParse(string text, out DateTime value) { return DateTime.TryParse(text, out value); }
    }
}
