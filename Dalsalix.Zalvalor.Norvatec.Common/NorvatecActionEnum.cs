/*
 * Lists the four operations that choose which permission fields a filter checks.
 */
namespace Dalsalix.Zalvalor.Norvatec.Common
{
    public enum NorvatecActionEnum
    {
        Insert,
        Update,
        Delete,
        Read
    }
}
