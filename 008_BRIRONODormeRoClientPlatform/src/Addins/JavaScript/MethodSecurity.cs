namespace BRIRONO.DormeRo.Client.Platform.Addins.JavaScript
{
    /// <summary>
    /// Method security for interfaced javascript object
    /// </summary>
    public enum MethodSecurity
    {
        /// <summary>
        /// no security
        /// </summary>
        None = 0,
        /// <summary>
        /// Low security, cannot call while browser busy
        /// </summary>
        Low = 1,
        /// <summary>
        /// Low and medium security, execution warning
        /// </summary>
        Medium = 3,
        /// <summary>
        /// low, medium and high security, execution restrictions
        /// </summary>
        High = 7
    }

}
