using System;
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.Norvatec.AssemblyServices
{
    /// <summary>
    /// Provides interface for generic usage of <see cref="AssemblyLoaderService"/>. 
    /// </summary>
    public interface IAssemblyLoaderService
    {
        /// <summary>
        /// Method to load all the assemblies residing under the given root location.
        /// </summary>
        /// <param name="assemblyRootPath">Provide path root location of assemblies to be loaded.</param>
        void LoadAssemblies(string assemblyRootPath);

        /// <summary>
        /// Method to retrieve type from loaded assembly.
        /// </summary>
        /// <param name="typeFullName">Provide full dot notated string containing full name of namespace and type name of the entity.</param>
        /// <returns>Returns type of a single inquired entity.</returns>
        Type GetType(string typeFullName);

        /// <summary>
        /// As connection entity is separately loaded, fetch the Type of Connection
        /// </summary>
        /// <returns>Returns connection entity type instance</returns>
        Type GetConnectionEntityType();

        /// <summary>
        /// Get all types from cached assemblies
        /// </summary>
        /// <returns>Returns list of norvatec entity type instances.</returns>
        List<Type> GetNorvatecEntityTypes();
    }
}
