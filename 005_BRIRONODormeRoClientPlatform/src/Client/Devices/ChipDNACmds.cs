namespace BRIRONO.DormeRo.Client.Platform.Client.Devices
{
    /// <summary>The commands a page can queue for the ChipDNA payment terminal.</summary>
    internal enum ChipDNACmds
    {
        None,
        Payment,
        Refund,
        VoidTrans,
        Confirm,
        Terminate,
        SetMsg
    }
}
