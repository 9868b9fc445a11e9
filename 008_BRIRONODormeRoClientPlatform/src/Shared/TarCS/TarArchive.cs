namespace BRIRONO.DormeRo.Client.Platform.Shared.TarCS
{
    /// <summary>
    /// This delegate is used to write stream data when creating a Tar archive.
    /// </summary>
    internal interface IArchiveDataWriter
    {
        /// <summary>
        /// Returns an int, which callers can compare with count to check how much was written.
        /// </summary>
        int Write(byte[] buffer, int count);
        bool CanWrite { get; }
    }

    /// <summary>
    /// Receives the writer and writes an entry's data through it.
    /// </summary>
    internal delegate void WriteDataDelegate(IArchiveDataWriter writer);
}
