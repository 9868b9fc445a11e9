/*
 * Collects a toolbar's configuration: three lists of style name/value pairs, a raw injectStyle
 * string, the controls anchored at the start and at the end, and an evenlySpace flag. Each setter
 * stores its value and raises notification under the property's name. The constructor fills every
 * collection with an empty list so callers can add items straight away.
 */
using System;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    internal class ToolbarSettings : PropertyNotifyBase
    {
        private KWObservableCollection<ToolbarStyleItem> _mergeBodyStyle;
        public KWObservableCollection<ToolbarStyleItem> mergeBodyStyle
        {
            get { return _mergeBodyStyle; }
            set
            {
                // Only reassignment is reported; items added to or removed from the collection
                // raise nothing on ToolbarSettings itself.
                _mergeBodyStyle = value;
                OnPropertyChanged("mergeBodyStyle");
            }
        }

        private KWObservableCollection<ToolbarStyleItem> _mergeAnchorStartStyle;
        public KWObservableCollection<ToolbarStyleItem> mergeAnchorStartStyle
        {
            get { return _mergeAnchorStartStyle; }
            set
            {
                _mergeAnchorStartStyle = value;
                OnPropertyChanged("mergeAnchorStartStyle");
            }
        }

        private KWObservableCollection<ToolbarStyleItem> _mergeAnchorEndStyle;
        public KWObservableCollection<ToolbarStyleItem> mergeAnchorEndStyle
        {
            get { return _mergeAnchorEndStyle; }
            set
            {
                _mergeAnchorEndStyle = value;
                OnPropertyChanged("mergeAnchorEndStyle");
            }
        }

        private String _injectStyle;
        public string injectStyle
        {
            get { return _injectStyle; }
            set
            {
                _injectStyle = value;
                OnPropertyChanged("injectStyle");
            }
        }

        private KWObservableCollection<ToolbarControl> _anchorStartControls;
        /// <summary>
        /// The anchor lists hold any ToolbarControl subclass, such as button, indicator, text or
        /// picture controls, each tagged by its own type value.
        /// </summary>
        public KWObservableCollection<ToolbarControl> anchorStartControls
        {
            get { return _anchorStartControls; }
            set { _anchorStartControls = value; OnPropertyChanged("anchorStartControls"); }
        }

        private KWObservableCollection<ToolbarControl> _anchorEndControls;
        public KWObservableCollection<ToolbarControl> anchorEndControls
        {
            get { return _anchorEndControls; }
            set { _anchorEndControls = value; OnPropertyChanged("anchorEndControls"); }
        }

        private Boolean _evenlySpace;
        public Boolean evenlySpace
        {
            get { return _evenlySpace; }
            set { _evenlySpace = value; OnPropertyChanged("evenlySpace"); }
        }

        public ToolbarSettings()
        {
            // injectStyle is not initialised here and stays null until set.
            mergeAnchorStartStyle = new KWObservableCollection<ToolbarStyleItem>();
            mergeAnchorEndStyle = new KWObservableCollection<ToolbarStyleItem>();
            mergeBodyStyle = new KWObservableCollection<ToolbarStyleItem>();
            anchorStartControls = new KWObservableCollection<ToolbarControl>();
            anchorEndControls = new KWObservableCollection<ToolbarControl>();
            // evenlySpace is already false by default; setting it here still raises its
            // notification once.
            evenlySpace = false;
        }
    }
}
