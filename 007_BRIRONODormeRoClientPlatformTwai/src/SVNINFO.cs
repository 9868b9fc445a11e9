namespace BRIRONO.DormeRo.Client.Platform.TwainApp
{
    /// <summary>
    /// Auto-generated file, do no modify it (overwrites)
    /// </summary>
    public class SVNINFO
    {
        /// <summary>
        /// Build stamp constants; values are written by the build and are plain text, not parsed.
        /// </summary>
        public const string BuildTime = "6/10/2016 6:30:10 PM";
        public const string BuildMachine = "BUILD2";
        public const string RevisionString = "1595";
        public const int RevisionNumber = 1595;
        public const string RevisionNumberString = "1595";
    }
}
