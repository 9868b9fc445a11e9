/*
 * Holds build details as compile-time constants, with the revision kept both as text and as an
 * integer.
 */
namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    public class SVNINFO
    {
        public const string BuildTime = @"6/10/2016 6:30:07 PM";
        public const string BuildMachine = @"BUILD2";
        public const string RevisionString = "1595";
        public const int RevisionNumber = 1595;
        public const string RevisionNumberString = "1595";
    }
}
