namespace BRIRONO.DormeRo.Client.Platform.Client.Devices
{
    /// <summary>Where the ChipDNA payment terminal stands in a transaction.</summary>
    internal enum ChipDNADeviceStates
    {
        NotInitialized,
        Ready,
        CardRequested,
        PinEntryStarted
    }
}
