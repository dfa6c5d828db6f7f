/*
 * Input for row-level checks: which entity and which kind of write is being attempted.
 */
namespace Validators.Security
{
    public enum CommandType
    {
        Insert = 0,
        Update = 1,
        Delete = 2
    }


    public class RowLevelSecurityValidatorModel
    {
        public string EntityName { get; set; }
        public CommandType CommandType { get; set; }
    }
}
