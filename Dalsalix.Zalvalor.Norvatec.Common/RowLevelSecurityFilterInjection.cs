/*
 * Narrows a MongoDB filter so that it only matches documents that grant the caller access for a
 * given action. Each action maps to one field holding allowed roles and one holding allowed user
 * ids. The added condition passes when any caller role is in the role field or the caller's id
 * string is in the id field. That condition is then ANDed with the incoming filter.
 */
using MongoDB.Driver;
using Dalsalix.Zalvalor.Security.Models;
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.Norvatec.Common
{
    public static class RowLevelSecurityFilterInjection
    {
        /// <summary>
        /// Maps each action to its role-list field; an action value outside these four makes the
        /// indexer throw.
        /// </summary>
        private static readonly Dictionary<NorvatecActionEnum, string> RoleRelatedColumns = new Dictionary<NorvatecActionEnum, string>
        {
            {
                NorvatecActionEnum.Insert,
                "RolesAllowedToInsert"
            },
            {
                NorvatecActionEnum.Update,
                "RolesAllowedToUpdate"
            },
            {
                NorvatecActionEnum.Delete,
                "RolesAllowedToDelete"
            },
            {
                NorvatecActionEnum.Read,
                "RolesAllowedToRead"
            }
        };

        /// <summary>
        /// Maps each action to its user-id field; ids are matched as strings, so stored values must
        /// equal UserId.ToString().
        /// </summary>
        private static readonly Dictionary<NorvatecActionEnum, string> IdRelatedColumns = new Dictionary<NorvatecActionEnum, string>
        {
            {
                NorvatecActionEnum.Insert,
                "IdsAllowedToInsert"
            },
            {
                NorvatecActionEnum.Update,
                "IdsAllowedToUpdate"
            },
            {
                NorvatecActionEnum.Delete,
                "IdsAllowedToDelete"
            },
            {
                NorvatecActionEnum.Read,
                "IdsAllowedToRead"
            }
        };

        public static FilterDefinition<T> InjectRowLevelSecurityFilter<T>(
            this FilterDefinition<T> filter,
            NorvatecActionEnum action,
            AuthData authData)
        {
            // Example: Read with roles [admin] and an id rendering as "7" gives filter AND
            // (RolesAllowedToRead has admin OR IdsAllowedToRead has "7").
            return filter &
                   (Builders<T>.Filter.AnyIn(RoleRelatedColumns[action], authData.Roles) |
                    Builders<T>.Filter.AnyIn(IdRelatedColumns[action],
                        new List<string> {authData.UserId.ToString()}));
        }
        
        public static FilterDefinition<T> InjectRowLevelSecurityFilter<T>(
            this FilterDefinition<T> filter,
            NorvatecActionEnum action,
            AuthData authData,
            List<string> Role)
        {
            // The supplied Role list replaces authData.Roles. If that list is empty, the role
            // branch matches nothing, so only the id branch can grant access.
            return filter &
                   (Builders<T>.Filter.AnyIn(RoleRelatedColumns[action], Role) |
                    Builders<T>.Filter.AnyIn(IdRelatedColumns[action],
                        new List<string> {authData.UserId.ToString()}));
        }
    }
}
