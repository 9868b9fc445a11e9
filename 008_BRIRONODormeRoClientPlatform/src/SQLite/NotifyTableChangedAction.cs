/*
 * Lists the three kinds of table change, numbered 0 to 2.
 */
namespace SQLite
{
    public enum NotifyTableChangedAction
    {
        Insert = 0,
        Update = 1,
        Delete = 2
    }
}
