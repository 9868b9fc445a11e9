using System;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    /// <summary>
    /// Progress of a settings package export or import; the caller may set Cancel at any time.
    /// </summary>
    internal class KioSettingsPackageStatus
    {
        public volatile bool Cancel;
        public volatile bool Finished;
        public Exception Exception;
        public int TotalAssetCount;
        public int ProcessedAssetCount;
        public long TotalAssetSize;
        public long ProcessedAssetSize;
    }
}
