/*
 * Defines nested settings classes inside KioSettings: a UserInterface section with context-menu,
 * media-capture and drive-browser settings, and a Devices section that holds the configured
 * hardware devices. Every settable property stores its value and then raises a change notification
 * through PropertyNotifyBase, so bound views refresh. Computed properties carry Newtonsoft's
 * JsonIgnore, which keeps them out of serialized output, so only stored values are written.
 * Devices keeps one list of Device objects and exposes per-category views filtered on cat, and it
 * re-announces those views whenever the list is swapped or its contents change. Each Device
 * subclass sets cat in its constructor, and deviceTypeName relies on that to cast to the right
 * subclass.
 */
using System;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using System.Collections.Specialized;
using BRIRONO.Shared.UtilityLib;
using Newtonsoft.Json;
using System.Security;
using System.Security.Cryptography;
using System.Windows.Documents;
using System.Printing;
using System.Drawing;
using System.Drawing.Imaging;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
	internal partial class KioSettings : PropertyNotifyBase
	{
		#region UserInterface Section
		public partial class UserInterface : PropertyNotifyBase
		{
			/// <summary>
			/// Log verbosity levels, numbered 0 for Off up to 3 for Full. Each Description
			/// attribute supplies the display text for a value.
			/// </summary>
			public enum PublicLogLevel
			{
				[Description("Disable Messages")] Off = 0,
				[Description("Normal Messages")] Normal = 1,
				[Description("Extra Messages")] Extra = 2,
				[Description("All Messages")] Full = 3
			};

			/// <summary>
			/// The enum is backed by UInt32 so that Default can use 0xFFFFFFFF, the largest
			/// unsigned value, which stays clear of the selectable values 0 to 2.
			/// </summary>
			public enum VirtualKeyboardType : UInt32
			{
				[Description("[Disabled]")] None = 0,
				[Description("Legacy Keyboard")] Legacy = 1,
				[Description("Use HTML Keyboard")] HTML = 2,
				/// <summary>Not a setting: the keyboard that the settings choose.</summary>
				Default = 0xFFFFFFFF
			};

			#region Context Menu Settings
			/// <summary>
			/// Holds one flag for context-menu behaviour and raises a change notification when it
			/// is set.
			/// </summary>
			public class ContextMenuSettings : PropertyNotifyBase
			{
				private bool _useDefaultEngineMenu = false;

				/// <summary>
				/// The string passed to OnPropertyChanged must match the property name exactly, or
				/// bound views will not refresh. The nameof form used in other classes here keeps
				/// that match when a property is renamed.
				/// </summary>
				public bool useDefaultEngineMenu
				{
					get { return _useDefaultEngineMenu; }
					set
					{
						_useDefaultEngineMenu = value;
						OnPropertyChanged("useDefaultEngineMenu");
					}
				}
			}
			#endregion Context Menu Settings

			#region Media Capture Settings
			public partial class MediaCaptureSettings : PropertyNotifyBase
			{
				/// <summary>
				/// The default size is 700 by 600, with both dimensions in pixels.
				/// </summary>
				private Utils.SizeUnit _windowSize =
					new Utils.SizeUnit(700, 600, Utils.SizeUnit.UnitType.Pixels, Utils.SizeUnit.UnitType.Pixels);
				/// <summary>
				/// The backing field _outputFileExt is declared below this property. In C# the
				/// order of field declarations does not matter for member access, and the field
				/// starts as ".jpg".
				/// </summary>
				public string outputFileExt
				{
					get { return _outputFileExt; }
					set
					{
						_outputFileExt = value;
						OnPropertyChanged("outputFileExt");
					}
				}
				/// <summary>
				/// The defaults pair a JPEG MIME type with the ".jpg" extension and a quality of
				/// 85.
				/// </summary>
				private string _outputFileMimeType = "image/jpeg";
				private string _outputFileExt = ".jpg";
				/// <summary>
				/// The setter stores any int as given and checks no range.
				/// </summary>
				private int _jpegQuality = 85;
				public int jpegQuality { get { return _jpegQuality; } set { _jpegQuality = value; OnPropertyChanged(nameof(jpegQuality)); } }
				/// <summary>
				/// These are System.Drawing colors, so any conversion to WPF brushes has to happen
				/// where they are used.
				/// </summary>
				private Color _pageBackgroundColor = Color.White;
				public Color pageBackgroundColor { get { return _pageBackgroundColor; } set { _pageBackgroundColor = value; OnPropertyChanged(nameof(pageBackgroundColor)); } }
				private Color _pageFontColor = Color.Black;
				public Color pageFontColor { get { return _pageFontColor; } set { _pageFontColor = value; OnPropertyChanged(nameof(pageFontColor)); } }
			}
			#endregion Media Capture Settings

			#region DriveBrowser Settings
			/// <summary>
			/// Settings for the drive-browser window: the root folders it offers, its title and
			/// button captions, its column headers, its date format and its color scheme.
			/// </summary>
			public class DriveBrowserSettings : PropertyNotifyBase
			{
				// Default directory to show in drive browser control
				public class RootPath : PropertyNotifyBase
				{
					/// <summary>
					/// A path filter: the filter text plus flags saying whether the default applies
					/// and whether the text is to be read as a regular expression.
					/// </summary>
					public class Filter : PropertyNotifyBase // pathfilters class begin
					{
						/// <summary>
						/// useDefault starts true, while isRegex starts false and filter starts
						/// null, because those fields have no initializer.
						/// </summary>
						private bool _useDefault = true;
						private bool _isRegex;
						private string _filter;
						public bool useDefault
						{
							get { return _useDefault; }
							set { _useDefault = value; OnPropertyChanged("useDefault"); }
						}
						public bool isRegex
						{
							get { return _isRegex; }
							set { _isRegex = value; OnPropertyChanged("isRegex"); }
						}
						public string filter
						{
							get { return _filter; }
							set { _filter = value; OnPropertyChanged("filter"); }
						}
					} // pathfilters class end

					/// <summary>
					/// path starts as an empty string rather than null, but nameInList starts null.
					/// </summary>
					private string _path = "";
					public string path { get { return _path; } set { _path = value; OnPropertyChanged("path"); } }  // attribute definition start
					private string _nameInList;
					public string nameInList { get { return _nameInList; } set { _nameInList = value; OnPropertyChanged("nameInList"); } }  // attribute definition start
					private bool _showInList = true;
					public bool showInList { get { return _showInList; } set { _showInList = value; OnPropertyChanged("showInList"); } }
					private bool _allowWrite;
					public bool allowWrite { get { return _allowWrite; } set { _allowWrite = value; OnPropertyChanged("allowWrite"); } }
					/// <summary>
					/// Each RootPath builds its own Filter objects, so dirFilter and fileFilter are
					/// never null after construction and are never shared between two root paths.
					/// </summary>
					private Filter _dirFilter = new Filter(); // attribute definition start
					public Filter dirFilter { get { return _dirFilter; } set { _dirFilter = value; OnPropertyChanged("dirFilter"); } }
					private Filter _fileFilter = new Filter(); // attribute definition start
					public Filter fileFilter { get { return _fileFilter; } set { _fileFilter = value; OnPropertyChanged("fileFilter"); } }
				} //end default directory class

				/// <summary>
				/// The browser starts disabled, because a bool field defaults to false.
				/// </summary>
				private bool _enabled;
				public bool enabled { get { return _enabled; } set { _enabled = value; OnPropertyChanged("enabled"); } }  // attribute definition start
				private Utils.SizeUnit _windowSize = new Utils.SizeUnit(600, 600, Utils.SizeUnit.UnitType.Pixels, Utils.SizeUnit.UnitType.Pixels);
				public Utils.SizeUnit windowSize { get { return _windowSize; } set { _windowSize = value; OnPropertyChanged("windowSize"); } }  // attribute definition start
				private string _windowTitle;
				public string windowTitle { get { return _windowTitle; } set { _windowTitle = value; OnPropertyChanged("windowTitle"); } }  // attribute definition start
				private string _descText;
				public string descText { get { return _descText; } set { _descText = value; OnPropertyChanged("descText"); } }  // attribute definition start
				private string _windowTitleDirMode;
				public string windowTitleDirMode { get { return _windowTitleDirMode; } set { _windowTitleDirMode = value; OnPropertyChanged("windowTitleDirMode"); } }  // attribute definition start
				private string _descTextDirMode;
				public string descTextDirMode { get { return _descTextDirMode; } set { _descTextDirMode = value; OnPropertyChanged("descTextDirMode"); } }  // attribute definition start
				private string _chooseBtnText;
				public string chooseBtnText { get { return _chooseBtnText; } set { _chooseBtnText = value; OnPropertyChanged("chooseBtnText"); } }  // attribute definition start
				private string _cancelBtnText;
				public string cancelBtnText { get { return _cancelBtnText; } set { _cancelBtnText = value; OnPropertyChanged("cancelBtnText"); } }  // attribute definition start
				private string _nameHeaderText;
				public string nameHeaderText { get { return _nameHeaderText; } set { _nameHeaderText = value; OnPropertyChanged("nameHeaderText"); } }  // attribute definition start
				private string _sizeHeaderText;
				public string sizeHeaderText { get { return _sizeHeaderText; } set { _sizeHeaderText = value; OnPropertyChanged("sizeHeaderText"); } }  // attribute definition start
				private string _modTimeHeaderText;
				public string modTimeHeaderText { get { return _modTimeHeaderText; } set { _modTimeHeaderText = value; OnPropertyChanged("modTimeHeaderText"); } }  // attribute definition start
				/// <summary>
				/// The default root is created up front, so defaultRoot is non-null unless a caller
				/// assigns null.
				/// </summary>
				private RootPath _defaultRootPath = new RootPath();
				public RootPath defaultRoot { get { return _defaultRootPath; } set { _defaultRootPath = value; OnPropertyChanged("defaultRoot"); } }

				/// <summary>
				/// The roots list starts empty. Its setter swaps the whole collection and raises
				/// one notification for "roots", and no handler is attached to the new list.
				/// </summary>
				private KWObservableCollection<RootPath> _rootPaths = new KWObservableCollection<RootPath>();
				public KWObservableCollection<RootPath> roots { get { return _rootPaths; } set { _rootPaths = value; OnPropertyChanged("roots"); } }
				/// <summary>
				/// The default format string is kept as written and passed on unchanged.
				/// </summary>
				private string _dateFormat = "YYYY-MM-DD HH:mm:ss";
				public string dateFormat { get { return _dateFormat; } set { _dateFormat = value; OnPropertyChanged("dateFormat"); } }
				private bool _showAllRemovableDrives;
				public bool showAllRemovableDrives { get { return _showAllRemovableDrives; } set { _showAllRemovableDrives = value; OnPropertyChanged("showAllRemovableDrives"); } }
				private bool _allowWriteAllRemovableDrives;
				public bool allowWriteAllRemovableDrives { get { return _allowWriteAllRemovableDrives; } set { _allowWriteAllRemovableDrives = value; OnPropertyChanged("allowWriteAllRemovableDrives"); } }
				private bool _showDriveLabels = true;
				public bool showDriveLabels { get { return _showDriveLabels; } set { _showDriveLabels = value; OnPropertyChanged("showDriveLabels"); } }
				/// <summary>
				/// The default scheme uses Bisque for the page, BurlyWood and SaddleBrown for the
				/// header, and white or black for the remaining areas.
				/// </summary>
				private Color _pageBackgroundColor = Color.Bisque;
				public Color pageBackgroundColor { get { return _pageBackgroundColor; } set { _pageBackgroundColor = value; OnPropertyChanged(nameof(pageBackgroundColor)); } }
				private Color _pageFontColor = Color.Black;
				public Color pageFontColor { get { return _pageFontColor; } set { _pageFontColor = value; OnPropertyChanged(nameof(pageFontColor)); } }
				private Color _descBackgroundColor = Color.White;
				public Color descBackgroundColor { get { return _descBackgroundColor; } set { _descBackgroundColor = value; OnPropertyChanged(nameof(descBackgroundColor)); } }
				private Color _descFontColor = Color.Black;
				public Color descFontColor { get { return _descFontColor; } set { _descFontColor = value; OnPropertyChanged(nameof(descFontColor)); } }
				private Color _browseBackgroundColor = Color.White;
				public Color browseBackgroundColor { get { return _browseBackgroundColor; } set { _browseBackgroundColor = value; OnPropertyChanged(nameof(browseBackgroundColor)); } }
				private Color _browseFontColor = Color.Black;
				public Color browseFontColor { get { return _browseFontColor; } set { _browseFontColor = value; OnPropertyChanged(nameof(browseFontColor)); } }
				private Color _browseHeaderBackgroundColor = Color.BurlyWood;
				public Color browseHeaderBackgroundColor { get { return _browseHeaderBackgroundColor; } set { _browseHeaderBackgroundColor = value; OnPropertyChanged(nameof(browseHeaderBackgroundColor)); } }
				private Color _browseHeaderFontColor = Color.SaddleBrown;
				public Color browseHeaderFontColor { get { return _browseHeaderFontColor; } set { _browseHeaderFontColor = value; OnPropertyChanged(nameof(browseHeaderFontColor)); } }
				private Color _browseBorderColor = Color.LightGray;
				public Color browseBorderColor { get { return _browseBorderColor; } set { _browseBorderColor = value; OnPropertyChanged(nameof(browseBorderColor)); } }
				private Color _browseSelectionColor = Color.Gray;
				public Color browseSelectionColor { get { return _browseSelectionColor; } set { _browseSelectionColor = value; OnPropertyChanged(nameof(browseSelectionColor)); } }
				private Color _browseSelectionFontColor = Color.White;
				public Color browseSelectionFontColor { get { return _browseSelectionFontColor; } set { _browseSelectionFontColor = value; OnPropertyChanged(nameof(browseSelectionFontColor)); } }
			}
			#endregion DriveBrowser Settings
		};
		#endregion UserInterface Section

		#region Devices Section
		public partial class Devices : PropertyNotifyBase
		{
			/// <summary>
			/// Assigning through the deviceList property, not the field, is what subscribes the
			/// collection-change handler to the starting list.
			/// </summary>
			public Devices()
			{
				deviceList = new KWObservableCollection<Device>();
			}

			private KWObservableCollection<Device> _deviceList;
			public KWObservableCollection<Device> deviceList
			{
				get { return _deviceList; }
				set
				{
					// The handler is moved only when a different collection is assigned. Assigning
					// the same instance again leaves its single subscription in place, so the
					// handler is never attached twice.
					if (_deviceList != value)
					{
						// Unhooking the old list matters: if it stayed hooked, edits to a
						// discarded list would still raise notifications for the category views of
						// this object.
						if (_deviceList != null)
							_deviceList.CollectionChanged -= deviceList_CollectionChanged;
						if (value != null)
							value.CollectionChanged += deviceList_CollectionChanged;
					}

					// The value is stored and all five notifications are raised even when the same
					// list is assigned again.
					_deviceList = value;
					OnPropertyChanged("deviceList");
					// The category views are computed from deviceList, so they are announced along
					// with it.
					OnPropertyChanged("inputDevices");
					OnPropertyChanged("outputDevices");
					OnPropertyChanged("securityDevices");
					OnPropertyChanged("monitoredDevices");
				}
			}

			/// <summary>
			/// Runs on every add, remove, replace, move or reset in the current list. Only
			/// collection changes trigger it; changing the cat of a device already in the list
			/// raises nothing here.
			/// </summary>
			void deviceList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
			{
				OnPropertyChanged("inputDevices");
				OnPropertyChanged("outputDevices");
				OnPropertyChanged("securityDevices");
				OnPropertyChanged("monitoredDevices");
			}


			/// <summary>
			/// JsonIgnore keeps this computed view out of the JSON, so only deviceList is stored.
			/// For example, a list holding two Input devices and one Security device serializes as
			/// those three devices, not as a repeated subset.
			/// </summary>
			[JsonIgnore]
			public KWObservableCollection<Device> inputDevices
			{
				get
				{
					// A null deviceList (possible only when null is assigned) gives null here
					// rather than an empty collection.
					if (deviceList == null)
						return null;

					// Each read builds a new collection from the devices whose cat is Input, in
					// list order. Adding to the returned collection does not add to deviceList.
					return new KWObservableCollection<Device>(deviceList.Where(x => x.cat == DeviceCategories.Input));
				}
			}

			[JsonIgnore]
			public KWObservableCollection<Device> outputDevices
			{
				get
				{
					if (deviceList == null)
						return null;

					return new KWObservableCollection<Device>(deviceList.Where(x => x.cat == DeviceCategories.Output));
				}
			}

			[JsonIgnore]
			public KWObservableCollection<Device> securityDevices
			{
				get
				{
					if (deviceList == null)
						return null;

					return new KWObservableCollection<Device>(deviceList.Where(x => x.cat == DeviceCategories.Security));
				}
			}

			[JsonIgnore]
			public KWObservableCollection<Device> monitoredDevices
			{
				get
				{
					if (deviceList == null)
						return null;

					return new KWObservableCollection<Device>(deviceList.Where(x => x.cat == DeviceCategories.Monitored));
				}
			}

			/// <summary>
			/// Base for all configured devices. Its cat is set by each subclass constructor and
			/// picks which subclass deviceTypeName casts to.
			/// </summary>
			public class Device : PropertyNotifyBase
			{
				private string _name;
				public string name { get { return _name; } set { _name = value; OnPropertyChanged("name"); } }
				private DeviceCategories _cat;
				/// <summary>
				/// Changing cat also announces deviceTypeName, because that name is derived from
				/// cat.
				/// </summary>
				public DeviceCategories cat { get { return _cat; } set { _cat = value; OnPropertyChanged("cat"); OnPropertyChanged("deviceTypeName"); } }

				/// <summary>
				/// Computed text, so it is excluded from JSON.
				/// </summary>
				[JsonIgnore]
				public string deviceTypeName
				{
					get
					{
						// The switch trusts cat to match the object's runtime type. For example, a
						// Device whose cat is Input but which is not an InputDevice makes the cast
						// throw InvalidCastException.
						switch (cat)
						{
							// GetDescriptionAttribute is expected to return the Description text
							// of the enum value. For an InputDevice of type MagtekHID, that gives
							// "MagTek HID MSR".
							case DeviceCategories.Input: return ((InputDevice)this).type.GetDescriptionAttribute();
							case DeviceCategories.Output: return ((OutputDevice)this).type.GetDescriptionAttribute();
							case DeviceCategories.Security: return ((SecurityDevice)this).type.GetDescriptionAttribute();
							case DeviceCategories.Monitored: return ((MonitoredDevice)this).type.GetDescriptionAttribute();
							// A cat value outside the four handled categories does not throw; it
							// returns a message that includes the value's name.
							default: return "Unknown Device category: " + cat.ToString();
						}
					}
				}

				/// <summary>
				/// These fields are shared by every device category. _maxOpenRetries starts at -1,
				/// and the others start at their type defaults.
				/// </summary>
				private int _subType;
				public int subType { get { return _subType; } set { _subType = value; OnPropertyChanged("subType"); } }
				private string _deviceComPort;
				public string deviceComPort { get { return _deviceComPort; } set { _deviceComPort = value; OnPropertyChanged("deviceComPort"); } }
				private int _maxOpenRetries = -1;
				public int maxOpenRetries { get { return _maxOpenRetries; } set { _maxOpenRetries = value; OnPropertyChanged("maxOpenRetries"); } }
				private string _openMatch;
				public string openMatch { get { return _openMatch; } set { _openMatch = value; OnPropertyChanged("openMatch"); } }
				private bool _debug;
				public bool debug { get { return _debug; } set { _debug = value; OnPropertyChanged("debug"); } }
			}

			/// <summary>
			/// A device that reads input, such as a card reader, barcode scanner, imaging device or
			/// proximity reader. It can pass the data it reads to a page by JavaScript, by
			/// navigation or by filling form fields, within the limits of its access list.
			/// </summary>
			public class InputDevice : Device
			{
				#region Form Filling Classes / Enums
				/// <summary>
				/// Maps one piece of card data to one target element on a page, and formats the
				/// card type for that target.
				/// </summary>
				public class FormFillItem : PropertyNotifyBase
				{
					/// <summary>
					/// Members without explicit values are numbered from 0 in the order written, so
					/// reordering them changes the numbers behind them.
					/// </summary>
					public enum FormFillFieldTypes
					{
						[Description("Card Account #")] CardAccountNum,
						[Description("Cardholder Full Name")] CardholderFullName,
						[Description("Exp. Date Month & Year, w/ Slash: MM/YYYY")] ExpDate_MMSlashYYYY,
						[Description("Exp. Date Month & Year, No Slash: MMYYYY")] ExpDate_MMYYYY,
						[Description("Exp. Date Month & Year, w/ Slash: MM/YY")] ExpDate_MMSlashYY,
						[Description("Exp. Date Month & Year, No Slash: MMYY")] ExpDate_MMYY,
						[Description("Exp. Date Month, 2 Digit: MM")] ExpDate_MM,
						[Description("Exp. Date Month, 1-2 Digit: M")] ExpDate_M,
						[Description("Exp. Date Year, 4 Digit: YYYY")] ExpDate_YYYY,
						[Description("Exp. Date Year, 2 Digit: YY")] ExpDate_YY,
						[Description("Exp. Date Year w/ Comma, 4 Digit: Y,YYY")] ExpDate_YCommaYYY,
						[Description("Card Type: MC/VISA/AMEX/DISC")] CardType_MC_VISA_AMEX_DISC,
						[Description("Card Type: MC/VI/AM/DI/DC")] CardType_MC_VI_AM_DI_DC,
						[Description("Card Type: Full word")] CardType_FullWord
					};

					private FormFillFieldTypes _fillType;
					public FormFillFieldTypes fillType { get { return _fillType; } set { _fillType = value; OnPropertyChanged("fillType"); } }
					// true = use html document query selector method to find the target element
					// false = use getElementById() method to find the target element
					private bool _targetUsesSelector;
					/// <summary>
					/// The choice of lookup method also decides what fillTargetId must contain: a
					/// selector string when this is true, and an element id when it is false.
					/// </summary>
					public bool targetUsesSelector { get { return _targetUsesSelector; } set { _targetUsesSelector = value; OnPropertyChanged("targetUsesSelector"); } }
					private string _fillTargetId;
					public string fillTargetId { get { return _fillTargetId; } set { _fillTargetId = value; OnPropertyChanged("fillTargetId"); } }

					/// <summary>
					/// Returns the card-type text in the style chosen by fillType. For example,
					/// fillType CardType_MC_VI_AM_DI_DC with type Amex gives "AM", and the same
					/// type under CardType_FullWord gives "Amex".
					/// </summary>
					public string GetCardTypeString(CardTypes type)
					{
						switch (fillType)
						{
							// This style has no code for Diners Club, so DinersClub falls to the
							// default branch and yields an empty string.
							case FormFillFieldTypes.CardType_MC_VISA_AMEX_DISC:
								{
									switch (type)
									{
										case CardTypes.Amex: return "AMEX";
										case CardTypes.Discover: return "DISC";
										case CardTypes.MasterCard: return "MC";
										case CardTypes.VISA: return "VISA";
										// An unrecognised card type yields an empty string instead
										// of throwing, so callers have to treat "" as no value.
										default: return string.Empty;
									}
								}
							// This style uses two-letter codes and covers Diners Club as "DC".
							case FormFillFieldTypes.CardType_MC_VI_AM_DI_DC:
								{
									switch (type)
									{
										case CardTypes.Amex: return "AM";
										case CardTypes.DinersClub: return "DC";
										case CardTypes.Discover: return "DI";
										case CardTypes.MasterCard: return "MC";
										case CardTypes.VISA: return "VI";
										default: return string.Empty;
									}
								}
							// Full names keep their own capitalisation here. VISA, for example,
							// becomes "Visa".
							case FormFillFieldTypes.CardType_FullWord:
								{
									switch (type)
									{
										case CardTypes.Amex: return "Amex";
										case CardTypes.DinersClub: return "DinersClub";
										case CardTypes.Discover: return "Discover";
										case CardTypes.MasterCard: return "MasterCard";
										case CardTypes.VISA: return "Visa";
										default: return string.Empty;
									}
								}
							// Any fillType that is not a card-type style, such as CardAccountNum,
							// returns an empty string, so this method only gives useful text for
							// the three card-type fill types.
							default: return string.Empty;
						}
					}
				}
				#endregion Form Filling Classes / Enums

				/// <summary>
				/// Setting cat first makes deviceTypeName resolve to this class. The collection and
				/// ACL are created so that new devices never start with a null list or access list.
				/// </summary>
				public InputDevice()
				{
					cat = DeviceCategories.Input;

					formFillItems = new KWObservableCollection<FormFillItem>();
					accessList = new KioDeviceUrlACL();
				}

				/// <summary>
				/// Version(1, 10) has major 1 and minor 10, so it compares greater than 1.9 and
				/// less than 1.11.
				/// </summary>
				public static readonly Version CHIPDNA_REQUIRED_VERSION =  new Version(1, 10);

				#region Device Type Enums
				/// <summary>
				/// None is fixed at 0. The others number on from 1 in order, so inserting a member
				/// would shift the values already stored.
				/// </summary>
				public enum InputDeviceTypes
				{
					[Description("[Disabled]")] None = 0,
					[Description("MagTek HID MSR")] MagtekHID,
					[Description("ChipDNA Device")] ChipDNA,
					[Description("Code Barcode Reader")] CodeCorpSerial,
					[Description("Twain Imaging Device")] Twain,
					[Description("RF Ideas Proximity Card Reader")] RfIdeas
				};

				/// <summary>
				/// DoNothing is the first member, so a new device starts with that method because
				/// the enum field defaults to 0.
				/// </summary>
				public enum SendDataMethodTypes
				{
					[Description("Do Nothing")] DoNothing,
					[Description("Javascript")] Javascript,
					[Description("Navigate w/ Device Name")] Navigate,
					[Description("Html Form Fill")] HtmlFormFill
				}; 
				#endregion Device Type Enums

				/// <summary>
				/// Every type listed returns true. ChipDNA and None fall to false, and so does any
				/// value not listed.
				/// </summary>
				[JsonIgnore]
				public bool SupportsSendingData
				{
					get
					{
						// Stacked case labels share a single return, so all four listed types
						// return true.
						switch (type)
						{
							case InputDeviceTypes.MagtekHID:
							case InputDeviceTypes.CodeCorpSerial:
							case InputDeviceTypes.Twain:
							case InputDeviceTypes.RfIdeas:
								return true;
							case InputDeviceTypes.ChipDNA:
							default:
								return false;
						}
					}
				}

				/// <summary>
				/// Only CodeCorpSerial needs a COM port. Every other input type, None included,
				/// returns false.
				/// </summary>
				[JsonIgnore]
				public bool requiresCOMPort
				{
					get
					{
						switch (type)
						{
							case InputDeviceTypes.CodeCorpSerial:
								return true;
							default:
								return false;
						}
					}
				}

				/// <summary>
				/// Only MagtekHID supports form filling, which pairs with the HtmlFormFill send
				/// method and the FormFillItem list.
				/// </summary>
				[JsonIgnore]
				public bool SupportsFormFill
				{
					get
					{
						switch (type)
						{
							case InputDeviceTypes.MagtekHID:
								return true;
							default:
								return false;
						}
					}
				}

				/// <summary>
				/// The access list starts from the constructor, not from a field initializer.
				/// </summary>
				private KioDeviceUrlACL _accessList;
				public KioDeviceUrlACL accessList { get { return _accessList; } set { _accessList = value; OnPropertyChanged("accessList"); } }
				private InputDeviceTypes _type;
				/// <summary>
				/// The setter announces the four properties computed from type, so bound controls
				/// for the capability flags and the type name refresh together.
				/// </summary>
				public InputDeviceTypes type { get { return _type; } set { _type = value; OnPropertyChanged("type"); OnPropertyChanged("SupportsFormFill"); OnPropertyChanged("SupportsSendingData"); OnPropertyChanged("deviceTypeName"); OnPropertyChanged("requiresCOMPort"); } }
				private SendDataMethodTypes _sendDataMethod;
				public SendDataMethodTypes sendDataMethod { get { return _sendDataMethod; } set { _sendDataMethod = value; OnPropertyChanged("sendDataMethod"); } }
				private string _navUrl;
				public string navUrl { get { return _navUrl; } set { _navUrl = value; OnPropertyChanged("navUrl"); } }
				private string _navTarget;
				public string navTarget { get { return _navTarget; } set { _navTarget = value; OnPropertyChanged("navTarget"); } }
				private KWObservableCollection<FormFillItem> _formFillItems;
				public KWObservableCollection<FormFillItem> formFillItems { get { return _formFillItems; } set { _formFillItems = value; OnPropertyChanged("formFillItems"); } }
			}

			/// <summary>
			/// Adds no members. It inherits the InputDevice constructor, so its cat is Input as
			/// well.
			/// </summary>
			public class NavDevice : InputDevice
			{

			}

			/// <summary>
			/// Adds no members beyond NavDevice, and its cat is Input as well.
			/// </summary>
			public class MagStripeReader : NavDevice
			{
			}

			/// <summary>
			/// Adds no members beyond NavDevice, and its cat is Input as well.
			/// </summary>
			public class ImagingDevice : NavDevice
			{
			}

			/// <summary>
			/// A device driven by the kiosk to produce output, such as a card dispenser or a
			/// barcode printer, with its own URL access list.
			/// </summary>
			public class OutputDevice : Device
			{
				/// <summary>
				/// Setting cat to Output lets deviceTypeName cast this object to OutputDevice.
				/// </summary>
				public OutputDevice()
				{
					cat = DeviceCategories.Output;

					accessList = new KioDeviceUrlACL();
				}

				#region Device Type Enums
				/// <summary>
				/// None is 0, and the two devices follow as 1 and 2.
				/// </summary>
				public enum OutputDeviceTypes
				{
					[Description("[Disabled]")] None = 0,
					[Description("Sankyo SHT610 Card Dispenser")] SHT610,
					[Description("Barcode Printer")] BARCODE_PRINTER
				};
				#endregion Device Type Enums

				private OutputDeviceTypes _type;
				/// <summary>
				/// Changing type announces requiresCOMPort as well, even though the value cannot
				/// change while every branch returns false.
				/// </summary>
				public OutputDeviceTypes type { get { return _type; } set { _type = value; OnPropertyChanged("type"); OnPropertyChanged("deviceTypeName"); OnPropertyChanged("requiresCOMPort"); } }
				private KioDeviceUrlACL _accessList;
				public KioDeviceUrlACL accessList { get { return _accessList; } set { _accessList = value; OnPropertyChanged("accessList"); } }

				/// <summary>
				/// The switch has only a default branch, so every output type, SHT610 and
				/// BARCODE_PRINTER included, returns false.
				/// </summary>
				[JsonIgnore]
				public bool requiresCOMPort
				{
					get
					{
						switch (type)
						{
							default:
								return false;
						}
					}
				}
			}

			public partial class SecurityDevice : Device
			{
				/// <summary>
				/// Unlike the input and output devices, this constructor creates no access list.
				/// </summary>
				public SecurityDevice()
				{
					cat = DeviceCategories.Security;
				}

				#region Device Type Enums
				/// <summary>
				/// The trailing comma after UL is allowed by C# and adds no member, so the members
				/// number 0 to 4.
				/// </summary>
				public enum SecurityDeviceTypes
				{
					[Description("[Disabled]")] None = 0,
					[Description("WatchPort D")] WatchPortD,
					[Description("Larco Mat")] LarcoMatSerial,
					[Description("Larco Mat (USB keyboard)")] LarcoMatUSBKeyboard,
					[Description("UL")] UL,
				};
				#endregion Device Type Enums

				/// <summary>
				/// The setter raises "type", "requiresCOMPort" and "supportsSensitivity" together
				/// whenever it is assigned.
				/// </summary>
				private SecurityDeviceTypes _type;
				public SecurityDeviceTypes type
				{
					get { return _type; }
					set
					{
						_type = value;
						OnPropertyChanged("type");
						OnPropertyChanged("requiresCOMPort");
						OnPropertyChanged("supportsSensitivity");
					}
				}

				[JsonIgnore]
				public bool requiresCOMPort
				{
					get
					{
						// Only the WatchPortD and LarcoMatSerial types need a COM port. The USB
						// keyboard variant of the mat, UL and None return false.
						switch (type)
						{
							case SecurityDeviceTypes.WatchPortD:
							case SecurityDeviceTypes.LarcoMatSerial:
								return true;
							default:
								return false;
						}
					}
				}

				/// <summary>
				/// Sensitivity is stored as any int and starts at 0. This class checks no range.
				/// </summary>
				private int _sensitivity;
				public int sensitivity { get { return _sensitivity; } set { _sensitivity = value; OnPropertyChanged("sensitivity"); } }
			}
		}
		#endregion Devices Section
	}

}
