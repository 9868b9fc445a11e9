/*
 * Edits a Schedule by wrapping the control's DataContext in a new SchedulerViewModel and giving
 * that to RootElement. The inner bindings therefore see the view model rather than the raw
 * schedule. SupportsDuration is a separate bindable flag.
 */
#region using statements
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.Windows.Controls.Primitives;

using BRIRONO.DormeRo.Client.Platform.Shared.Scheduling;
#endregion

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
	/// <summary>
	/// Interaction logic for ScheduleEditor.xaml
	/// </summary>
	public partial class ScheduleEditor : UserControl
	{
		/// <summary>
		/// The metadata gives no default, so this reads false until it is set or bound.
		/// </summary>
		public bool SupportsDuration
		{
			get { return (bool)GetValue(SupportsDurationProperty); }
			set { SetValue(SupportsDurationProperty, value); }
		}

		// Using a DependencyProperty as the backing store for SupportsDuration.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty SupportsDurationProperty =
			DependencyProperty.Register("SupportsDuration", typeof(bool), typeof(ScheduleEditor), new PropertyMetadata());

		public ScheduleEditor()
		{
			// Attached before InitializeComponent, so a DataContext set while the XAML loads also
			// reaches the handler.
			this.DataContextChanged +=new DependencyPropertyChangedEventHandler(ScheduleEditor_DataContextChanged);
			this.InitializeComponent();
		}

		private void ScheduleEditor_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// A fresh view model is built on every change. A context that is not a Schedule,
			// including null, yields a view model whose Schedule is null.
			SchedulerViewModel vm = new SchedulerViewModel();
			Schedule schedule = e.NewValue as Schedule;
			vm.Schedule = schedule;
			RootElement.DataContext = vm;
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
		}
	}
}
