/*
 * Command that carries access lists for one entity, with separate id and role lists for read,
 * update and delete. It also holds the entity's short and full names, a reference id, a filter
 * string and an archive flag.
 */
using Dalsalix.Zalvalor.Bus.Contracts.Command;

namespace Dalsalix.Zalvalor.Norvatec.Commands
{
    public class ChangeSecurityPermissionCommand : ZalvalorCommand
    {
        /// <summary>
        /// Every list starts as an empty array, so a command that never sets one carries an empty
        /// list rather than null; the setters can still assign null.
        /// </summary>
        public ChangeSecurityPermissionCommand()
        {
            IdsAllowedToDelete = new string[0];
            IdsAllowedToRead = new string[0];
            IdsAllowedToUpdate = new string[0];
            RolesAllowedToDelete = new string[0];
            RolesAllowedToRead = new string[0];
            RolesAllowedToUpdate = new string[0];
        }

        public string[] IdsAllowedToDelete { get; set; }
        public string[] IdsAllowedToRead { get; set; }
        public string[] IdsAllowedToUpdate { get; set; }
        public string[] RolesAllowedToDelete { get; set; }
        public string[] RolesAllowedToRead { get; set; }
        public string[] RolesAllowedToUpdate { get; set; }
        public string Filter { get; set; }
        public string EntityName { get; set; }
        public string EntityFullName { get; set; }
        public string ReferenceId { get; set; }
        public bool IsArchiveRequired { get; set; }
    }
}
