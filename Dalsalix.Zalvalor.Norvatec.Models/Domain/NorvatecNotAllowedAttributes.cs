/*
 * Supplies two fixed lists of property names, one for mutations and one for queries.
 */
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.Norvatec.Models.Domain
{
    public static class NorvatecNotAllowedAttributes
    {
        /// <summary>
        /// Thirteen names: the eight role and id lists for read, write, update and delete, plus
        /// creation, tenant and last-update fields.
        /// </summary>
        private static readonly List<string> MutationIgnoredPropertyNames = new List<string> { "RolesAllowedToRead", "IdsAllowedToRead", "RolesAllowedToWrite", "IdsAllowedToWrite", "RolesAllowedToUpdate", "IdsAllowedToUpdate", "RolesAllowedToDelete", "IdsAllowedToDelete", "CreateDate", "CreatedBy", "TenantId", "LastUpdateDate", "LastUpdatedBy" };
        /// <summary>
        /// The same eight role and id list names, without the creation, tenant and last-update
        /// fields.
        /// </summary>
        private static readonly List<string> QueryIgnoredPropertyNames = new List<string> { "RolesAllowedToRead", "IdsAllowedToRead", "RolesAllowedToWrite", "IdsAllowedToWrite", "RolesAllowedToUpdate", "IdsAllowedToUpdate", "RolesAllowedToDelete", "IdsAllowedToDelete" };


        /// <summary>
        /// Returns the stored list instance itself, so any item a caller adds or removes shows up
        /// for every later caller.
        /// </summary>
        public static List<string> Get()
        {
            return MutationIgnoredPropertyNames;
        }

        public static List<string> GetQueryIgnored()
        {
            return QueryIgnoredPropertyNames;
        }
    }
}
