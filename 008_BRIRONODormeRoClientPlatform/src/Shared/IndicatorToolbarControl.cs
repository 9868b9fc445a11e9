/*
 * Models a toolbar indicator that switches between button-like states whose number depends on its
 * indicatorType. The constructor fixes the type, installs an observable states list and tops it up
 * with blank states via GenerateStates. Every state in the list has State_PropertyChanged
 * attached, whether it was present when the list was assigned, added later or generated. Edits to
 * any state therefore surface as a DisplayName change on this control. The first two states act as
 * the off and on states, and the label properties give type-specific captions for them.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using BRIRONO.DormeRo.Client.Platform.Shared.UserInput.Keyboard;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    internal class IndicatorToolbarControl : ToolbarControl
    {
        private IndicatorType _indicatorType;
        /// <summary>
        /// Json.NET builds instances through this constructor, passing the serialized value whose
        /// name matches the indicatorType parameter.
        /// </summary>
        [JsonConstructor]
        public IndicatorToolbarControl(IndicatorType indicatorType = IndicatorType.Loading)
        {
            type = ToolbarControlTypes.Indicator;

            // The type is set first because GenerateStates reads it to decide how many states to
            // create.
            this.indicatorType = indicatorType;
            states = new KWObservableCollection<ButtonControlState>();
            GenerateStates();
        }

        [JsonIgnore]
        public override string DisplayName
        {
            get
            {
                // While every state still has ToolbarAction.None the control is named as a busy
                // indicator; otherwise, with an off label "Mute" and an on label "Unmute", the
                // name is "Mute/Unmute".
                if (states.All(x => x.clickAction == ToolbarAction.None))
                    return "Busy Indicator";
                return String.Format("{0}/{1}", ControlState_Off.DisplayName, ControlState_On.DisplayName);
            }
        }

        #region Properties

        /// <summary>
        /// The state of the indicator
        /// </summary>
        public IndicatorType indicatorType
        {
            get { return _indicatorType; }
            set { _indicatorType = value; OnPropertyChanged("indicatorType"); }
        }

        /// <summary>
        /// States for the indicator
        /// </summary>
        private KWObservableCollection<ButtonControlState> _states;
        public KWObservableCollection<ButtonControlState> states
        {
            get { return _states; }
            set
            {
                if (_states != value)
                {
                    if (_states != null)
                        _states.CollectionChanged -= states_CollectionChanged;
                    
                    if (value != null)
                    {
                        value.CollectionChanged += states_CollectionChanged;
                        foreach (ButtonControlState state in value)
                        {
                            // Removing before adding keeps exactly one subscription even if a
                            // state was already hooked.
                            state.PropertyChanged -= State_PropertyChanged;
                            state.PropertyChanged += State_PropertyChanged;
                        }
                    }
                }
                _states = value; OnPropertyChanged("states");
            }
        }

        void states_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Removed states are unhooked so they no longer raise DisplayName on this control;
            // added ones get the same remove-then-add treatment as in the setter.
            if (e.OldItems != null)
            {
                foreach (ButtonControlState state in e.OldItems)
                {
                    state.PropertyChanged -= State_PropertyChanged;
                }
            }
            
            if (e.NewItems != null)
            {
                foreach (ButtonControlState state in e.NewItems)
                {
                    state.PropertyChanged -= State_PropertyChanged;
                    state.PropertyChanged += State_PropertyChanged;
                }
            }
        }

        private void State_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnPropertyChanged("DisplayName");
        }

        [JsonIgnore]
        public string ControlState_Off_Label
        {
            get
            {
                // Any indicatorType value not listed throws, so both label properties fail for
                // such a value.
                switch (this.indicatorType)
                {
                    case IndicatorType.Loading:
                        return "Not Loading State";
                    case IndicatorType.CapsLock:
                        return "Caps Lock Off";
                    case IndicatorType.NumLock:
                        return "Num Lock Off";
                    case IndicatorType.ScrollLock:
                        return "Scroll Lock Off";
                    case IndicatorType.BINARY:
                    case IndicatorType.TRIPLE:
                    case IndicatorType.QUAD:
                    case IndicatorType.POPUP:
                        return "Off State";
                    default:
                        throw new Exception("Unsupported indicator type.");
                }
            }
        }
        [JsonIgnore]
        public string ControlState_On_Label
        {
            get
            {
                switch (this.indicatorType)
                {
                    case IndicatorType.Loading:
                        return "Loading State";
                    case IndicatorType.CapsLock:
                        return "Caps Lock On";
                    case IndicatorType.NumLock:
                        return "Num Lock On";
                    case IndicatorType.ScrollLock:
                        return "Scroll Lock On";
                    case IndicatorType.BINARY:
                    case IndicatorType.TRIPLE:
                    case IndicatorType.QUAD:
                    case IndicatorType.POPUP:
                        return "On State";
                    default:
                        throw new Exception("Unsupported indicator type.");
                }
            }
        }

        #endregion Properties

        [JsonIgnore]
        public ButtonControlState ControlState_Off
        {
            // Off and on are positions 0 and 1, so the list needs at least two entries;
            // GenerateStates guarantees that after construction unless states is later replaced
            // with a shorter list.
            get { return states[0]; }
        }

        [JsonIgnore]
        public ButtonControlState ControlState_On
        {
            get { return states[1]; }
        }

        /// <summary>
        /// Tops the list up to two states (three and four for the TRIPLE and QUAD types) and leaves
        /// any extra states in place.
        /// </summary>
        public void GenerateStates()
        {
            // Changing indicatorType later adds nothing until this is called again; a list of two
            // states switched to QUAD gains two more here.
            while(states.Count < (indicatorType == IndicatorType.QUAD ? 4 : indicatorType == IndicatorType.TRIPLE ? 3 : 2))
            {
                var state = new ButtonControlState();
                // Hooked before clickAction is set, so that first assignment already raises
                // DisplayName on this control.
                state.PropertyChanged += State_PropertyChanged;
                state.clickAction = ToolbarAction.None;
                states.Add(state);
            }
        }
    }
}
