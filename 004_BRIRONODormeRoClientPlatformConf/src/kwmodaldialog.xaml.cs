using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
	/// <summary>
	/// Interaction logic for kwmodaldialog.xaml
	/// </summary>
	public partial class kwmodaldialog : UserControl
	{

		public Brush windowBackground
		{
			get { return (Brush)GetValue(windowBackgroundProperty); }
			set { SetValue(windowBackgroundProperty, value); }
		}

		/// <summary>
		/// The default brush is read from application resources once, when this field is
		/// initialized. Application.Current must exist by then. Later changes to that resource do
		/// not alter the default. A missing key gives a null brush.
		/// </summary>
		public static readonly DependencyProperty windowBackgroundProperty =
			DependencyProperty.Register("windowBackground", typeof(System.Windows.Media.Brush), typeof(kwmodaldialog), new PropertyMetadata(Application.Current.Resources["MainWindowBackgroundBrush"]));

		/// <summary>
		/// Whatever is placed here is shown inside the overlay.
		/// </summary>
		public object modalContent
		{
			get { return (object)GetValue(modalContentProperty); }
			set { SetValue(modalContentProperty, value); }
		}

		// Using a DependencyProperty as the backing store for modalContent.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty modalContentProperty =
			DependencyProperty.Register("modalContent", typeof(object), typeof(kwmodaldialog), new PropertyMetadata(null));

		public kwmodaldialog()
		{
			// Required to initialize variables
			InitializeComponent();
		}
	}
}
