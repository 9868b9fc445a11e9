/*
 * Wraps a ButtonControlState as a toolbar control, using the state's DisplayName as its own and
 * forwarding any state property change as a DisplayName change.
 */
using Newtonsoft.Json;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    internal class ButtonToolbarControl : ToolbarControl
    {
        public ButtonToolbarControl()
        {
            type = ToolbarControlTypes.Button;
            // Assigning through the setter hooks the new state's PropertyChanged straight away.
            State = new ButtonControlState();
        }

        private void State_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnPropertyChanged("DisplayName");
        }

        [JsonIgnore]
        public override string DisplayName
        {
            get { return State.DisplayName; }
        }

        #region Properties

        private ButtonControlState _state;
        public ButtonControlState State
        {
            get { return _state; }
            set
            {
                // Handlers move only when the instance actually changes, so reassigning the same
                // state does not subscribe twice; a null value leaves nothing subscribed.
                if (_state != value)
                {
                    if (_state != null)
                        _state.PropertyChanged -= State_PropertyChanged;
                    if (value != null)
                        value.PropertyChanged += State_PropertyChanged;
                }
                _state = value;
                OnPropertyChanged("State");
            }
        }

        #endregion // Properties
    }
}
