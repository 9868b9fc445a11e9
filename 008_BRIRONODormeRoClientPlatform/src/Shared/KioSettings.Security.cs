/*
 * Keeps kiosk input and security settings as properties that raise a change notification whenever
 * they are set. The keyBlock setter does not store its value as given: it may first clear
 * CtrlAltDel, depending on the Ctrl-Alt-Del driver status, then add the broad Alt or Ctrl block
 * when a matching combination is fully set, and only then stores the mask and raises the
 * notification. RecommendedKeys builds a mask from all static KeyBlock instances minus a fixed
 * list of keys. The Security class in this file declares fields only.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Keyboard = BRIRONO.DormeRo.Client.Platform.Shared.UserInput.Keyboard;
using Mouse = BRIRONO.DormeRo.Client.Platform.Shared.UserInput.Mouse;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
	internal partial class KioSettings
	{
        public class UserInput : PropertyNotifyBase
        {
            /// <summary>
            /// Computed on each read and left out of JSON output, so it is never saved or loaded
            /// with the settings.
            /// </summary>
            [JsonIgnoreAttribute]
            public Keyboard.KeyBlock RecommendedKeys
            {
                get
                {
                    // Begins from the union of every static KeyBlock instance, then XORs each
                    // listed key. XOR clears only bits that are already set, so each key is
                    // removed only because the union holds it. Listing one key twice would set its
                    // bits again.
                    ulong keys = FauxEnum<ulong>.OrStaticInstances<Keyboard.KeyBlock>();
                    keys ^= Keyboard.KeyBlock.ArrowDown.ToBase();
                    keys ^= Keyboard.KeyBlock.ArrowUp.ToBase();
                    keys ^= Keyboard.KeyBlock.ArrowLeft.ToBase();
                    keys ^= Keyboard.KeyBlock.ArrowRight.ToBase();
                    keys ^= Keyboard.KeyBlock.AltGr.ToBase();
                    keys ^= Keyboard.KeyBlock.CtrlA.ToBase();
                    keys ^= Keyboard.KeyBlock.CtrlCVX.ToBase();
                    keys ^= Keyboard.KeyBlock.Del.ToBase();
                    keys ^= Keyboard.KeyBlock.End.ToBase();
                    keys ^= Keyboard.KeyBlock.Esc.ToBase();
                    keys ^= Keyboard.KeyBlock.F5.ToBase();
                    keys ^= Keyboard.KeyBlock.Home.ToBase();
                    keys ^= Keyboard.KeyBlock.PageDown.ToBase();
                    keys ^= Keyboard.KeyBlock.PageUp.ToBase();
                    keys ^= Keyboard.KeyBlock.Tab.ToBase();
                    return FauxEnum<ulong>.FromBase<Keyboard.KeyBlock>(keys);
                }
            }

            /// <summary>
            /// Starts as the all-zero mask.
            /// </summary>
            private Keyboard.KeyBlock _keyBlock = new Keyboard.KeyBlock(0);
            /// <summary>
            /// The setter below replaces this whole collection and raises a notification. Adding or
            /// removing items changes the existing collection in place and does not go through that
            /// setter.
            /// </summary>
            private KWObservableCollection<int> _customKeyBlockArr = new KWObservableCollection<int>();

            public Keyboard.KeyBlock keyBlock
            {
                get { return _keyBlock; }
                set
                {
                    // Every later step edits this copy. The incoming value is never changed, so a
                    // read after a set can return a mask that differs from the one assigned.
                    ulong newValue = (ulong)(FauxEnum<ulong>)value;

                    // Turn off CTRL-ALT-DEL if Alt/Control/Del status returns not supported.
                    if (
                        ((ulong)(FauxEnum<ulong>)_keyBlock & (ulong)(FauxEnum<ulong>)Keyboard.KeyBlock.CtrlAltDel) == 0
                        && ((ulong)(FauxEnum<ulong>)value & (ulong)(FauxEnum<ulong>)Keyboard.KeyBlock.CtrlAltDel) != 0
                    )
                    {
                        // Set off unless the driver is on
                        Utils.AltControlDelStatusTypes altDelStatus = Utils.GetAltControlDelDriverStatus();
                        // The driver status is checked only when CtrlAltDel goes from off to on. A
                        // value that already held it keeps it without a new check. Any status
                        // other than InstallOK drops the bit.
                        if (altDelStatus != Utils.AltControlDelStatusTypes.InstallOK)
                        {
                            // Clears only the CtrlAltDel bits and keeps every other requested bit.
                            newValue &= ~(ulong)(FauxEnum<ulong>)Keyboard.KeyBlock.CtrlAltDel;
                        }
                    }

                    // Nag user about ALT-TAB and ALT-F4 when block ALL ALT is desired
                    if (
                        (FauxEnum<ulong>)(newValue & (ulong)(FauxEnum<ulong>)Keyboard.KeyBlock.AltF4) == (FauxEnum<ulong>)Keyboard.KeyBlock.AltF4
                        || (FauxEnum<ulong>)(newValue & (ulong)(FauxEnum<ulong>)Keyboard.KeyBlock.AltTab) == (FauxEnum<ulong>)Keyboard.KeyBlock.AltTab
                    )
                    {
                        // The masked AND must equal the whole AltF4 or AltTab value, so a partial
                        // overlap does not count. This runs after the CtrlAltDel step, so the Alt
                        // bits added here are never cleared by it.
                        newValue |= (ulong)(FauxEnum<ulong>)Keyboard.KeyBlock.Alt;
                    }

                    // Nag user about CTRL-A and CTRL-C / V / X when block ALL CTRL is desired
                    if (
                        (FauxEnum<ulong>)(newValue & (ulong)(FauxEnum<ulong>)Keyboard.KeyBlock.CtrlA) == (FauxEnum<ulong>)Keyboard.KeyBlock.CtrlA
                        || (FauxEnum<ulong>)(newValue & (ulong)(FauxEnum<ulong>)Keyboard.KeyBlock.CtrlCVX) == (FauxEnum<ulong>)Keyboard.KeyBlock.CtrlCVX
                    )
                    {
                        // Follows the same rule as the Alt step: CtrlA or CtrlCVX must be fully
                        // present before the broad Ctrl bits are added.
                        newValue |= (ulong)(FauxEnum<ulong>)Keyboard.KeyBlock.Ctrl;
                    }

                    // The mask is stored before the notification is raised, so listeners that read
                    // keyBlock see the adjusted mask.
                    _keyBlock = FauxEnum<ulong>.FromBase<Keyboard.KeyBlock>(newValue);
                    OnPropertyChanged("keyBlock");
                }
            }

            private bool _allowUnsafeAltGr;
            private bool _dumpKeys;
            private Mouse.MouseBlock _mouseBlock;

            public bool allowUnsafeAltGr { get { return _allowUnsafeAltGr; } set { _allowUnsafeAltGr = value; OnPropertyChanged("allowUnsafeAltGr"); } }
            public bool dumpKeys { get { return _dumpKeys; } set { _dumpKeys = value; OnPropertyChanged("dumpKeys"); } }
            public Mouse.MouseBlock mouseBlock { get { return _mouseBlock; } set { _mouseBlock = value; OnPropertyChanged("mouseBlock"); } }
            public KWObservableCollection<int> customKeyBlockArr { get { return _customKeyBlockArr; } set { _customKeyBlockArr = value; OnPropertyChanged("customKeyBlockArr"); } }
        }
        public partial class Security : PropertyNotifyBase
        {
            private const int DEFAULT_HANG_DETECTION_TIMEOUT = 180;

            private bool _autoPrint;
            private bool _blockPrinting;
            private bool _logHandledDialogs;
            private bool _noDesktopLockdown;
            private KWObservableCollection<ExitHandler> _exitHandlers;
            private KWObservableCollection<HandledDialog> _handledDialogs;
            private ProtocolACL _protocolACL;

            private Regex __alwaysAllowedAclUrlsRegex;
            
            private KioBrowsingUrlACL _browsingACL;
            private KioScriptingUrlACL _scriptingACL;
        }
    }
}
