/*
 * Code-behind for the configuration tool's main window. It installs a MainViewModel as data
 * context and implements IMainViewCallbacks, so the view model can ask for file, folder and font
 * pickers, message boxes, certificate selection and closing without touching WPF itself. The
 * constructor wires the view model before InitializeComponent and forces a native handle, which
 * also installs a Win32 message hook. On Loaded it gathers the tagged panel groups and left-menu
 * buttons. Unless the default layout is disabled, it then collapses unprotected elements, re-shows
 * the navigation chrome and opens the General panel. A debug-only scheduled check logs TextBoxes
 * whose Text binding is not a suitable TextBoxBinding.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using xceedinput = Xceed.Wpf.Toolkit;

using BRIRONO.DormeRo.Client.Platform.Shared;
using static BRIRONO.DormeRo.Client.Platform.Shared.MachineSettings;
using System.Windows.Media.Animation;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    internal partial class MainWindow : Window, IMainViewCallbacks
    {
        /// <summary>
        /// StackPanels anywhere under the window whose Tag is exactly "pnlgrp". The list stays null
        /// until InitializePanelGrps runs on Loaded, so FindPanel and NavigatetoPanelGrp must not
        /// be called before then. Entries are stored as Visual and cast back to StackPanel.
        /// </summary>
        private List<System.Windows.Media.Visual> PanelGroups;
        /// <summary>
        /// ImageButtons found under MainMenuStack. Each navigation deselects all of them before the
        /// clicked one is selected again.
        /// </summary>
        private List<System.Windows.Media.Visual> LeftMenuButtons;
        private MainViewModel vm;
        /// <summary>
        /// Holds the panel most recently shown by NavigatetoPanelGrp.
        /// </summary>
        private Panel ActivePanel;

        public MainWindow(MainViewModel viewModel = null)
        {
            // Subscribed before EnsureHandle below, because creating the native window raises
            // SourceInitialized; subscribing later would miss the hook.
            SourceInitialized += MainWindow_SourceInitialized;

            // An injected view model is used as is; otherwise a new one is built around this
            // window. The next line sets ViewCallbacks in both cases, so an injected model also
            // calls back into this window.
            this.vm = viewModel ?? new MainViewModel(this);
            this.vm.ViewCallbacks = this;
            // Set before InitializeComponent so XAML bindings resolve against the view model as
            // the elements are created.
            this.DataContext = this.vm;
            this.InitializeComponent();
            this.WindowStartupLocation = vm.ConfigSettings.WindowStartupLocation;

            // EnsureHandle creates the native window without showing it, so the view model has a
            // valid handle from construction onward.
            this.vm.ViewWindowHandle = new WindowInteropHelper(this).EnsureHandle();

        }

        private void MainWindow_SourceInitialized(object sender, EventArgs e)
        {
            // The handle is valid here because SourceInitialized is raised only after the native
            // window exists.
            IntPtr handle = (new WindowInteropHelper(this)).Handle;

            HwndSource.FromHwnd(handle).AddHook(new HwndSourceHook(WindowProc));
        }

        /// <summary>
        /// Win32 message hook. Returning IntPtr.Zero with handled left false lets WPF continue its
        /// normal processing of every message.
        /// </summary>
        private static IntPtr WindowProc(
              IntPtr hwnd,
              int msg,
              IntPtr wParam,
              IntPtr lParam,
              ref bool handled)
        {
            switch (msg)
            {
                // WM_GETMINMAXINFO. The helper adjusts the structure pointed to by lParam, and
                // default handling still runs afterwards because handled stays false.
                case 0x0024:
                    Utils.WmGetMinMaxInfo(hwnd, lParam);
                    handled = false;
                    break;
            }
            return IntPtr.Zero;
        }

        bool IMainViewCallbacks.GetExportFilePath(out string filePath)
        {
            // VerifyAccess throws InvalidOperationException when this is called off the window's
            // dispatcher thread. The dialog needs that thread to show itself owned by this window.
            this.Dispatcher.VerifyAccess();
            Microsoft.Win32.SaveFileDialog saveDialog = new Microsoft.Win32.SaveFileDialog();
            saveDialog.DefaultExt = ".kwpkg";
            saveDialog.Filter = "DormeRo Package Files (*.kwpkg)|*.kwpkg"
                              + "|DormeRo Config Files (*.kwconfig)|*.kwconfig";
            bool? dialogResult = saveDialog.ShowDialog(this);

            // ShowDialog returns null or false on cancel or close. Only an explicit confirmation
            // yields true with a path; otherwise the path is null.
            if (dialogResult.HasValue && dialogResult.Value)
            {
                filePath = saveDialog.FileName;
                return true;
            }

            filePath = null;

            return false;
        }

        bool IMainViewCallbacks.GetImportFilePath(out string filePath)
        {
            this.Dispatcher.VerifyAccess();
            Microsoft.Win32.OpenFileDialog openDialog = new Microsoft.Win32.OpenFileDialog();
            // The default extension is appended when the user types a file name without one.
            openDialog.DefaultExt = ".kwpkg";
            openDialog.Filter = "DormeRo Package Files (*.kwpkg)|*.kwpkg" +
                                "|DormeRo Config Files (*.kwconfig)|*.kwconfig";
            bool? dialogResult = openDialog.ShowDialog(this);

            if (dialogResult.HasValue && dialogResult.Value)
            {
                filePath = openDialog.FileName;
                return true;
            }

            filePath = null;

            return false;
        }

        bool IMainViewCallbacks.GetImportImageFilePath(out string filePath)
        {
            this.Dispatcher.VerifyAccess();
            Microsoft.Win32.OpenFileDialog openDialog = new Microsoft.Win32.OpenFileDialog();
            // Starts in the application's default user data directory, with image types listed
            // first in the filter.
            openDialog.InitialDirectory = Globals.DefaultUserDataDirectory;
            openDialog.DefaultExt = ".kwpkg";
            openDialog.Filter = "Image files (*.jpg, *.jpeg, *.jpe, *.jfif, *.png, *.gif) | *.jpg; *.jpeg; *.jpe; *.jfif; *.png; *.gif" +
                            "|All Files (*.*)|*.*";
            bool? dialogResult = openDialog.ShowDialog(this);

            if (dialogResult.HasValue && dialogResult.Value)
            {
                filePath = openDialog.FileName;
                return true;
            }
            filePath = null;
            return false;
        }

        bool IMainViewCallbacks.GetPathViaOpenDialog(out string filePath, string szFilter, string szDefaultExt, string szInitialDir)
        {
            this.Dispatcher.VerifyAccess();
            Microsoft.Win32.OpenFileDialog openDialog = new Microsoft.Win32.OpenFileDialog();
            openDialog.DefaultExt = szDefaultExt;
            openDialog.Filter = szFilter;
            // szInitialDir must not be null. An empty string leaves the dialog's own starting
            // directory in place.
            if (szInitialDir.Length > 0)
                openDialog.InitialDirectory = szInitialDir;
            bool? dialogResult = openDialog.ShowDialog(this);

            if (dialogResult.HasValue && dialogResult.Value)
            {
                filePath = openDialog.FileName;
                return true;
            }
            filePath = null;
            return false;
        }

        bool IMainViewCallbacks.GetFolderPath(out string folderPath)
        {
            // use form because folder selection isn't in WPF5 version (v4.1)
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                // Shown without an owner and without a dispatcher check, unlike the WPF dialogs
                // above.
                System.Windows.Forms.DialogResult dialogResult = dialog.ShowDialog();
                
                // Only Cancel counts as refusal, and it yields an empty string rather than null.
                // Any other result returns the selected path.
                if (dialogResult == System.Windows.Forms.DialogResult.Cancel)
                {
                    folderPath = string.Empty;
                    return false;
                }

                folderPath = dialog.SelectedPath;
            }

            return true;
        }
        

        MessageBoxResult IMainViewCallbacks.MessageBox(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            this.Dispatcher.VerifyAccess();

            // The UseStandardMessageBox render flag selects the plain WPF box. Otherwise the Xceed
            // box is used with no icon, because its style resource supplies the visual.
            if (vm.ConfigSettings.RenderOptions.HasFlag(ConfigToolRenderOptions.UseStandardMessageBox))
            {
                return System.Windows.MessageBox.Show(this, messageBoxText, caption, button, icon);
            }

            var msgStyle = getMessageBoxStyleFromIcon(icon);

            return xceedinput.MessageBox.Show(this, messageBoxText, caption, button, MessageBoxImage.None, msgStyle);

        }

        MessageBoxResult IMainViewCallbacks.MessageBox(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            this.Dispatcher.VerifyAccess();

            // Same choice as the overload above, with defaultResult passed through to whichever
            // box is shown.
            if (vm.ConfigSettings.RenderOptions.HasFlag(ConfigToolRenderOptions.UseStandardMessageBox))
            {
                return System.Windows.MessageBox.Show(this, messageBoxText, caption, button, icon, defaultResult);
            }

            var msgStyle = getMessageBoxStyleFromIcon(icon);

            return xceedinput.MessageBox.Show(this, messageBoxText, caption, button, MessageBoxImage.None, defaultResult, msgStyle);
        }

        /// <summary>
        /// Maps an icon to a style resource key. MessageBoxImage aliases share values: Exclamation
        /// equals Warning, Hand and Stop equal Error, and Asterisk equals Information, so those map
        /// too. FindResource throws if the key is absent, and the as-cast gives null if the
        /// resource is not a Style.
        /// </summary>
        private Style getMessageBoxStyleFromIcon(MessageBoxImage icon)
        {
            string resourceKey;

            switch (icon)
            {
                case MessageBoxImage.Warning:
                    resourceKey = "kwexclamMessbox";
                    break;
                case MessageBoxImage.Error:
                    resourceKey = "kwcriticalMessbox";
                    break;
                case MessageBoxImage.Information:
                    resourceKey = "kwinfoMessbox";
                    break;
                case MessageBoxImage.Question:
                    resourceKey = "kwquestionMessbox";
                    break;
                case MessageBoxImage.None:
                default:
                    resourceKey = "kwMessbox";
                    break;
            }

            return this.FindResource(resourceKey) as Style;
        }

        System.Drawing.Font IMainViewCallbacks.GetFontSelection(System.Drawing.Font SelectedFont)
        {
            using (System.Windows.Forms.FontDialog fd = new System.Windows.Forms.FontDialog())
            {
                // Pre-selects the caller's font. Any result other than OK returns null, which
                // callers must treat as no selection.
                fd.Font = SelectedFont;
                System.Windows.Forms.DialogResult dialogResult = fd.ShowDialog();

                if (dialogResult == System.Windows.Forms.DialogResult.OK)
                {
                    return fd.Font;
                }
            }
            return null;
        }

        void IMainViewCallbacks.GetClientCertificate(ClientCertificateDetails ccd)
        {
            // Selection is delegated entirely to the details object, which holds the result.
            ccd.SelectCertificate();
        }

        /// <summary>
        /// Lazy depth-first search that yields a match before its own descendants, so nested
        /// matches are included. For example, Grid &gt; StackPanel A &gt; StackPanel B yields A,
        /// then B. A null root yields an empty sequence.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

                     

        private void draghandle(object sender, System.Windows.Input.MouseButtonEventArgs e) //Global Drag handler for moving the window
        {
            // DragMove only works while the left button is pressed, which is why this handler is
            // attached to MouseLeftButtonDown.
            this.DragMove();
        }


        /// <summary>
        /// Returns true when an element may be collapsed by the Loaded layout pass. Elements that
        /// are not FrameworkElements return false, so they are never collapsed.
        /// </summary>
        private bool caniTouchit(UIElement target)
        {
            // Any FrameworkElement, including subclasses, is checked for the tag below.
            if (target is FrameworkElement)
            {
                FrameworkElement element = target as FrameworkElement;

                // A null Tag counts as untagged. The comparison ignores case by lowercasing the tag.
                if (Convert.ToString(element.Tag).ToLower() == "canttouchthis")
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                return false;
            }
        }

        private void wMainWindow_Loaded(object sender, RoutedEventArgs e)
        {

            // The toolbar rectangle acts as the window's drag area.
            WinToolbarRect.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(draghandle);

            // Runs regardless of DisableDefaultLayout, and must precede the lNav_Click call below
            // because FindPanel reads PanelGroups.
            InitializePanelGrps();
            //Initialize Default layout

            if (vm.ConfigSettings.DisableDefaultLayout == false)
            {

                #region Force remove window content
                //this removes all possible content visual elements from the window, and 
                //loads the navigation to the general tab.
                foreach (UIElement elements in this.MainGrid.Children)
                {
                    //Call function caniTouchit which will return false if the element has a tag of CanTouchThis
                    if (caniTouchit(elements))
                    {
                        // Hides everything not protected by its tag, so only the elements re-shown
                        // next remain visible.
                        elements.Visibility = System.Windows.Visibility.Collapsed;
                    }
                }

                // Re-shows the shell parts, including g_main, whose own children are then thinned
                // in the same way.
                LogoImage.Visibility = g_main.Visibility = BurgerMenuContents.Visibility = hamburgerblockout.Visibility = closebutton.Visibility = minbutton.Visibility = maxbutton.Visibility = System.Windows.Visibility.Visible;

                #region ShowLeftNavAndRightContent
                foreach (UIElement elements in this.g_main.Children)
                {

                    //Call function caniTouchit which will return false if the element has a tag of CanTouchThis
                    if (caniTouchit(elements))
                    {
                        elements.Visibility = System.Windows.Visibility.Collapsed;
                    }

                }

                // restorebutton is not re-shown here, so it stays collapsed until the window is
                // maximized.
                ScrollViewer_LeftMenu.Visibility =   ScrollViewer_RightPane.Visibility = 
                    burgerbutton.Visibility =   topgradient.Visibility = 
                    closebutton.Visibility = minbutton.Visibility =  maxbutton.Visibility = System.Windows.Visibility.Visible;
                #endregion

                //Set the navigation to General when the app is loaded.
                lNav_Click(IB_General, null);

                #endregion
            }

            // Check for bad database bindings
            InitTextBoxCheck();
        }

        /// <summary>
        /// Calls to this method are removed in builds without DEBUG defined, so the check exists
        /// only in debug builds.
        /// </summary>
        [Conditional("DEBUG")]
        void InitTextBoxCheck()
        {
            BRIRONO.Shared.UtilityLib.ActionScheduler.ScheduledAction check = null;

            // Scheduled through ActionScheduler.DoInfinite with a two-second TimeSpan and this
            // window, and reassigned to check so the action can end its own job.
            check = BRIRONO.Shared.UtilityLib.ActionScheduler.DoInfinite(() =>
            {
                long lStartupUptimeTicks = Globals.GetProcUptimeTicks();

                // The following TextBox's have DateTimeUpDown parent TextBoxes, and do not need to use TextBoxBinding
                var listDateTimeUpDowns = ConfigToolUtils.FindDescendants<xceedinput.DateTimeUpDown>(this, true);

                // Search for all TextBox controls with bad bindings
                var listTextBoxes = ConfigToolUtils.FindDescendants<TextBox>(this, true);
                // A bound TextBox counts as bad when its binding is not a TextBoxBinding, or is
                // one that disallows trigger changes without using PropertyChanged. TextBoxes
                // inside a DateTimeUpDown are exempt, and unbound ones are skipped. Example: one
                // unbound, one plain Binding outside and one plain Binding inside a DateTimeUpDown
                // gives 1.
                int iBadBindings = 0;

                foreach(var txt in listTextBoxes)
                {
                    var be = txt.GetBindingExpression(TextBox.TextProperty);
                    if (be == null)
                        continue;

                    TextBoxBinding tbb = be.ParentBinding as TextBoxBinding;
                    if (tbb == null)
                    {
                        bool bIsDateTimeUpDown = listDateTimeUpDowns.Any((dtud) => dtud.IsAncestorOf(txt));

                        if (!bIsDateTimeUpDown)
                            iBadBindings++;
                    }
                    else if (!tbb.AllowUpdateSourceTriggerChange && tbb.UpdateSourceTrigger != System.Windows.Data.UpdateSourceTrigger.PropertyChanged)
                    {
                        bool bIsDateTimeUpDown = listDateTimeUpDowns.Any((dtud) => dtud.IsAncestorOf(txt));

                        if (!bIsDateTimeUpDown)
                            iBadBindings++;
                    }
                }

                long lElapsedTicks = Globals.GetProcUptimeTicks() - lStartupUptimeTicks;
                TimeSpan tsElapsed = TimeSpan.FromTicks(lElapsedTicks);

                // On the first pass that finds bad bindings, the job is ended and the reference
                // cleared before logging. A pass that finds none leaves the job scheduled.
                if (iBadBindings > 0)
                {
                    if (check != null)
                    {
                        check.EndJob();
                        check = null;
                    }

                    Log.DiagErr("TextBox controls must use 'TextBoxBinding' when binding the 'Text' property.  " + iBadBindings + " bad bindings found.");
                }
            },
            TimeSpan.FromSeconds(2),
            this);
        }

        private void SystemCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CloseWindow_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        private void MaximizeWindow_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Maximize and restore go through SystemCommands because the window draws its own
            // caption buttons.
            SystemCommands.MaximizeWindow(this);

            // Only one of the maximize and restore buttons is visible at a time.
            // RestoreWindow_Executed reverses this.
            maxbutton.Visibility = Visibility.Collapsed;
            restorebutton.Visibility = Visibility.Visible;
            
        }

        private void MinimizeWindow_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        private void RestoreWindow_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
            maxbutton.Visibility = Visibility.Visible;
            restorebutton.Visibility = Visibility.Collapsed;
            
        }


        private void wMainWindow_Deactivated(object sender, EventArgs e)
        {
            // Deactivation is forwarded to the view model command only if it accepts the event
            // args.
            if (vm.WindowDeactivated.CanExecute(e))
                vm.WindowDeactivated.Execute(e);
        }

        private void wMainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The CancelEventArgs is passed through, so the command can set Cancel to keep the
            // window open.
            if (vm.WindowClosing.CanExecute(e))
                vm.WindowClosing.Execute(e);
        }

        /// <summary>
        /// Linear search by element Name. It returns null when no panel group matches.
        /// </summary>
        public StackPanel FindPanel(string szName)
        {
            for (int i = 0; i < PanelGroups.Count; i++)
            {
                StackPanel Panel = (StackPanel)PanelGroups[i];
                if (Panel.Name == szName)
                {
                    return Panel;
                }
            }
            return null;
        }

        /// <summary>
        /// Initialize Panel groups and store into a list.
        /// </summary>
        private void InitializePanelGrps()
        {
            //Initialize the Panel groups and Left Menu buttons into a list
            PanelGroups = new List<System.Windows.Media.Visual>();
            LeftMenuButtons = new List<System.Windows.Media.Visual>();
            foreach (StackPanel item in FindVisualChildren<StackPanel>(wMainWindow))
            {
                // This tag test is exact and case-sensitive, unlike the lowercased test in
                // caniTouchit.
                if(item.Tag!=null && item.Tag.ToString()=="pnlgrp")
                PanelGroups.Add(item);
            }
            // Only ImageButtons under MainMenuStack count as navigation buttons.
            foreach (ImageButton item in FindVisualChildren<ImageButton>(this.MainMenuStack))
            {
                LeftMenuButtons.Add(item);
            }
        }

        void NavigatetoPanelGrp(StackPanel sp_Target)
        {
            // An unknown panel name reaches here as null and leaves the current panel and
            // selections unchanged.
            if (sp_Target == null)
                return;

            foreach (StackPanel sp_item in PanelGroups)
            {
                sp_item.Visibility = System.Windows.Visibility.Collapsed;
            }
            foreach (ImageButton lbutton in LeftMenuButtons)
            {
                lbutton.Selected = false;
            }
            sp_Target.Visibility = System.Windows.Visibility.Visible;
            // The target is shown before the fade starts, and all groups are collapsed first, so
            // exactly one group is visible afterwards.
            config_winAnim.FadeControlIn(sp_Target);

            ActivePanel = sp_Target;
        }

        private void lNav_Click(object sender, RoutedEventArgs e)
        {
            // The sender must be an ImageButton or the cast throws.
            ImageButton currentbutton = (ImageButton)sender;
            this.NavigatetoPanelGrp(this.FindPanel(currentbutton.PanelToActivate));
            // Set after navigation because NavigatetoPanelGrp deselects every button. If
            // PanelToActivate names no panel, nothing is cleared, so this button and the previous
            // one both end up selected.
            currentbutton.Selected = true;
        }

        /// <summary>
        /// Lets the view model close the window through the callback interface.
        /// </summary>
        void IMainViewCallbacks.Close()
        {
            this.Close();
        }
    }
}
