namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    /// <summary>Indexes of a toolbar button's states.</summary>
    internal static class ButtonControlStateIndex
    {
        public const int Idle = 0;
        public const int Active1 = 1;
    }
}
