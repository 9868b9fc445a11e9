/*
 * A text box Binding that, from either constructor, writes each edit to its source only after
 * typing pauses for 500 milliseconds.
 */
using System.Windows.Controls;
using System.Windows.Data;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    internal class TextBoxBinding : Binding
    {
        public bool AllowUpdateSourceTriggerChange { get; set; }

        public TextBoxBinding()
        {
            Delay = 500;
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
        }

        public TextBoxBinding(string path)
            : base(path)
        {
            Delay = 500;
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
        }
    }
}
