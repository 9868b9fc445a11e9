/*
 * Holds compile-time constants that describe a build: where it was made and its revision number,
 * both as text and as an integer.
 */
namespace BRIRONO.DormeRo.Client.Platform.Service
{
    public class SVNINFO
    {
        public const string BuildTime = "6/10/2016 6:30:11 PM";
        public const string BuildMachine = "BUILD2";
        public const string RevisionString = "1595";
        public const int RevisionNumber = 1595;
        public const string RevisionNumberString = "1595";
    }
}
