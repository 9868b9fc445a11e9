using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;


namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
	/// <summary>
	/// Simple GroupBox extension with a ImageSource property - just use instead of GroupBox in xaml and set the image with GroupImageSource="{Binding Image, ...}"
	/// </summary>
	internal class ImageGroupPanel: GroupBox
	{


			#region ## GROUP IMAGE SOURCE


			[System.ComponentModel.Category("Common")]
			public ImageSource GroupImageSource
			{
				get { return (ImageSource)GetValue(GroupImageSourceProperty); }
				set { SetValue(GroupImageSourceProperty, value); }
			}

			/// <summary>
			/// Registering it as a dependency property lets XAML bind GroupImageSource; the default
			/// metadata gives it a null default.
			/// </summary>
			public static readonly DependencyProperty GroupImageSourceProperty = DependencyProperty.Register("GroupImageSource", typeof(ImageSource), typeof(ImageGroupPanel), new PropertyMetadata());


			#endregion


	}
}
