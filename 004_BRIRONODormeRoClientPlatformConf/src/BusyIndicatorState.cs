using System.Windows.Shell;
using BRIRONO.DormeRo.Client.Platform.Shared;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    /// <summary>
    /// View-model state for the busy overlay and the taskbar progress; ProgressState is derived
    /// from IsShowing and IsIndeterminate, so setters of those raise it too.
    /// </summary>
    internal class BusyIndicatorState : PropertyNotifyBase
    {
        #region Props

        /// <summary>
        /// Starts indeterminate, so a fresh instance shows a spinner rather than 0%.
        /// </summary>
        private bool _isIndeterminate = true;
        private bool _isShowing;
        private byte _prcntPrecision;
        private double _currPrcnt;
        private bool _showPrcnt;
        private string _msgTxt;

        /// <summary>
        /// Controls whether or not the busy indicator is showing.
        /// The ContentOverlay that shows when this is true prevents access to all controls.
        /// </summary>
        public bool IsShowing
        {
            get { return _isShowing; }
            set
            {
                _isShowing = value;
                OnPropertyChanged();
                // ProgressState has no setter of its own, so bindings only refresh when its inputs
                // announce it.
                OnPropertyChanged(nameof(ProgressState));
            }
        }

        /// <summary>
        /// The number of decimal places the percentage is rounded to (0-8)
        /// </summary>
        public byte PercentPrecision
        {
            get { return _prcntPrecision; }
            set
            {
                // Values above 8 are clamped to 8 instead of rejected, e.g. 12 is stored as 8.
                if (value > 8)
                {
                    // This number is stored deep in the logic of WPF...beyond 8...it accuracy starts to skew.
                    _prcntPrecision = 8;
                }
                else
                {
                    _prcntPrecision = value;
                }
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Whether or not the progress precision should be a smooth moving action or an indefinite (ie: never ending) action.
        /// </summary>
        public bool IsIndeterminate
        {
            get { return _isIndeterminate; }
            set
            {
                _isIndeterminate = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ProgressState));
            }
        }

        /// <summary>
        /// The current percentage of the progress.
        /// </summary>
        public double CurrentPercent
        {
            // The raw value is kept unclamped; clamping happens on read, so -5 reads as 0 and 150
            // as 100 while the field still holds the original.
            get
            {
                // Min check
                if (_currPrcnt < 0)
                {
                    return 0;
                }
                // Max Check
                if (_currPrcnt > 100)
                {
                    return 100;
                }

                // Pass it back
                return System.Math.Round(_currPrcnt, PercentPrecision,
                    System.MidpointRounding.ToEven);
            }
            set
            {
                _currPrcnt = value;
                OnPropertyChanged();
                // CurrentDecimal is derived from this value, so its listeners are notified as
                // well.
                OnPropertyChanged(nameof(CurrentDecimal));
            }
        }

        /// <summary>
        /// Fraction form of CurrentPercent for the 0-1 taskbar progress value, e.g. 42.5% reads as
        /// 0.425.
        /// </summary>
        public double CurrentDecimal
        {
            get
            {
                // Built on the already clamped and rounded percentage, so the limits below only
                // guard the division result.
                double computed = CurrentPercent / 100;

                // Lower limit
                if (computed < 0)
                {
                    return 0;
                }
                // Upper limit
                if (computed > 1)
                {
                    return 1;
                }
                // Clear to pass back
                return computed;
            }
            // Stores value times 100, e.g. 0.25 becomes 25; out-of-range input is stored as is and
            // clamped on read.
            set { CurrentPercent = value * 100; }
        }

        /// <summary>
        /// True to have the percentage showing next to the busy spinner.
        /// </summary>
        public bool ShowPercentage
        {
            get { return _showPrcnt; }
            set
            {
                _showPrcnt = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// An optional message to show along with the percentage and busy spinner.
        /// </summary>
        public string MessageText
        {
            // Null is stored but never returned, so bindings always get a string.
            get { return _msgTxt ?? ""; }
            set
            {
                _msgTxt = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Updates as local properties are set
        /// </summary>
        public TaskbarItemProgressState ProgressState
        {
            get
            {
                // If we're not showing...let's not!
                if (!IsShowing)
                {
                    return TaskbarItemProgressState.None;
                }

                // Determine how and what to show
                return IsIndeterminate
                    ? TaskbarItemProgressState.Indeterminate // Show Indeterminate
                    : TaskbarItemProgressState.Normal; // Show a percentage
            }
        }

        #endregion Props

        #region Methods

        /// <summary>
        /// Initializes the progress indicator's current values
        /// </summary>
        /// <param name="percent"></param>
        /// <param name="show"></param>
        /// <returns></returns>
        public BusyIndicatorState InitByPercent(double percent, bool show = true)
        {
            return InitByPercent(percent, null, show);
        }

        /// <summary>
        /// Initializes the progress indicator's current values
        /// </summary>
        /// <param name="percent"></param>
        /// <param name="message"></param>
        /// <param name="show"></param>
        /// <returns></returns>
        public BusyIndicatorState InitByPercent(double percent, string message, bool show = true)
        {
            // Fields are set directly so no per-property events fire midway; a single refresh
            // follows below.
            _isShowing = show;
            _currPrcnt = percent;
            // A negative percent is the signal for indeterminate mode, e.g. -1 shows a spinner
            // with no percentage.
            _isIndeterminate = percent < 0;

            // If it's not idetermine, let's show it
            _showPrcnt = !_isIndeterminate;
            _msgTxt = message;

            // Update
            OnPropertyChanged(null);

            // Returns itself so a call can be chained onto construction or assignment.
            return this;
        }

        #endregion Methods

        #region PropertyNotifyBase Overrides

        public override bool Dirty
        {
            get
            {
                // NOT USED IN THIS OBJECT
                return false;
            }

            set
            {
                // NOT USED IN THIS OBJECT
            }
        }

        #endregion PropertyNotifyBase Overrides
    }
}
