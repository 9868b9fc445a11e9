/*
 * Code-behind for several WPF user controls that serve as settings editors. Each constructor only
 * calls InitializeComponent to build its markup. ButtonControlStateEditor adds a bindable
 * ActionListSource property, and SVNINFO holds constant build metadata.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using BRIRONO.DormeRo.Client.Platform.Shared;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    public partial class AdditionalMonitorEditor : UserControl
    {
        public AdditionalMonitorEditor()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Compile-time constants describing the build. The revision appears both as a string and as an
    /// int.
    /// </summary>
    public class SVNINFO
    {
        public const string BuildTime = "6/10/2016 6:30:11 PM";
        public const string BuildMachine = "BUILD2";
        public const string RevisionString = "1595";
        public const int RevisionNumber = 1595;
        public const string RevisionNumberString = "1595";
    }

    public partial class AdvancedOptions : UserControl
    {   
        public AdvancedOptions()
        {
            InitializeComponent();
        }
    }

    public partial class AutoStartAppSettings : UserControl
    {
        public AutoStartAppSettings()
        {
            InitializeComponent();
        }
    }

    public partial class BasicAuthEntries : UserControl
    {
        public BasicAuthEntries()
        {
            InitializeComponent();
        }
    }

    public partial class BasicAuthEntryEditor : UserControl
    {
        public BasicAuthEntryEditor()
        {
            InitializeComponent();
        }
    }

    public partial class ButtonControlStateEditor : UserControl
    {
        /// <summary>
        /// Registered without metadata, so its value is null until it is set or bound. The CLR
        /// property only forwards to GetValue and SetValue, so bindings that bypass it behave the
        /// same way.
        /// </summary>
        public static readonly DependencyProperty ActionListSourceProperty = DependencyProperty.Register("ActionListSource", typeof(IList<object>), typeof(ButtonControlStateEditor));

        public IList<object> ActionListSource
        {
            get
            {
                return GetValue(ActionListSourceProperty) as IList<object>;
            }
            set
            {
                SetValue(ActionListSourceProperty, value);
            }
        }

        public ButtonControlStateEditor()
        {
            InitializeComponent();
        }
    }

    public partial class ClientCertSelector : UserControl
    {
        public ClientCertSelector()
        {
            InitializeComponent();
        }
    }

    public partial class ColorStyleEditor : UserControl
    {
        public ColorStyleEditor()
        {
            InitializeComponent();
        }
    }

}
