/*
 * Deletes an attract screen from its parent list after the user confirms. It is driven by a
 * two-item argument list. It also declares enums for exit-password outcomes and session data
 * clearing.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Principal;
using System.Timers;

using GongSolutions.Wpf.DragDrop;

using Microsoft.Win32;

using BRIRONO.DormeRo.Client.Platform.Shared;


namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
	internal partial class MainViewModel: PropertyNotifyBase, IDragSource, IDropTarget
	{



				#region ## REMOVES THE CURRENT ATTRACT SCREEN


				private void RemoveAttractScreen( object currentItem )
				{ var args = currentItem;
					if( args == null )
								{
									return;
								}
					// Any argument other than a List<object> is ignored, the same as null.
					if( !( args is List<object> ) )
								{
									return;
								}
					var aArgs = ( from x in ( List<object> )args select x );
					// Element 0 is the object whose ItemsSource holds the screen, and element 1 is
					// the screen; any further items are ignored.
					if( !( aArgs.Count() >= 2 ) )
								{
									return;
								}
					var milestoneTemplate = aArgs.First();
					var itemToRemove = aArgs.ElementAt( 1 );
					if( !( milestoneTemplate != null ) )
								{
									return;
								}
					// Binding is resolved at runtime, so a target lacking ItemsSource.Remove
					// throws a runtime binder exception.
					dynamic milestoneItems = milestoneTemplate;
					if( !( itemToRemove != null ) )
								{
									return;
								}
					// Any answer but Yes, including the default No, leaves the list unchanged.
					if( !( MessageBoxResult.Yes == ViewCallbacks.MessageBox( "Are you sure you want to delete this attract screen?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No ) ) )
								{
									return;
								}
					milestoneItems.ItemsSource.Remove( ( dynamic )itemToRemove ); 
				}


				#endregion


				public enum ExitHandlerPasswordState
				{
					CanClose = 0,
					PasswordEmptyButRequired = 1,
					PasswordsMismatched = 2,
					PassCodeInUse = 3,
				}


				public enum UserSessionClearDataTypes
				{
					/// <summary>
					/// Description texts serve as display labels for each option.
					/// </summary>
					[Description( "Nothing" )]
					None = 0,
					[Description( "Cookies Only" )]
					CookiesOnly = 1,
					[Description( "All User Data, including Cache and Cookies" )]
					Everything = 2,
				}


	}
}
