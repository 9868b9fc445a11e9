namespace BRIRONO.DormeRo.Client.Platform.Addins
{
    /// <summary>
    /// Notifies interested parties that an exit attempt is about to occur that the exit dialog will be shown
    /// </summary>
    public delegate void BeforeExitDialogDelegate(BeforeExitDialogEventArgs args);

    /// <summary>
    /// Notifies interested parties of an Exit dialog result
    /// </summary>
    public delegate void ExitDialogResultDelegate(ExitDialogResultEventArgs args);

}
