namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    /// <summary>
    /// Base of the controls a toolbar holds; the type names the kind for the JSON converter.
    /// </summary>
    internal abstract class ToolbarControl : PropertyNotifyBase
    {
        private ToolbarControlTypes _type;
        public ToolbarControlTypes type
        {
            get { return _type; }
            set { _type = value; OnPropertyChanged("type"); }
        }

        public virtual string DisplayName
        {
            get { return type.ToString(); }
        }
    }
}
