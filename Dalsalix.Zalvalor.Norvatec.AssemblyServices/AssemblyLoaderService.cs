using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.Logger.Contract;
using Dalsalix.Zalvalor.Norvatec.Models;

namespace Dalsalix.Zalvalor.Norvatec.AssemblyServices
{
    /// <summary>
    /// Contains methods to load and retrieve compiled assemblies. 
    /// </summary>
    public class AssemblyLoaderService : IAssemblyLoaderService
    {
        private string _rootPath;
        private const string EntitiesSubPath = "Entities";
        private const string TagValidatorsSubPath = "TagValidators";
        private const string ConnectionEntityFullName = "Dalsalix.Zalvalor.GraphQL.Entity.Connection";
        private const string ConnectionEntityNameSpace = "Dalsalix.Zalvalor.GraphQL.Entity";
        private readonly object _assemblyLock = new object();
        private readonly Dictionary<string, Assembly> _cachedAssemblies = new Dictionary<string, Assembly>();
        private static List<string> _sortedNameSpaces;

        /// <summary>
        /// <see cref="ILog"/> is contained as a constructor injection and injected via IoC. All the categories of log contained in <see cref="ILog"/> is available for use. 
        /// </summary>
        public ILog Log { get; set; }

        /// <summary>
        /// AssemblyLoaderServices expects a log dependency via constructor injection.
        /// </summary>
        /// <param name="log">Log contract dependency injected via constructor. </param>
        public AssemblyLoaderService(ILog log)
        {
            Log = log;
        }

        /// <summary>
        /// Runtime assembly is the neuron of the engine. Before the incoming request reaches to the custom controller, custom assembly has to be loaded. 
        /// Norvatec compiled custom assembly to temp location resides 
        /// </summary>
        /// <param name="assemblyRootPath">Contains path to the root location of all temp compiled assembly.</param>
        public void LoadAssemblies(string assemblyRootPath)
        {
            // Assemblies are first gathered into a private dictionary so the shared store is only
            // cleared and refilled inside the lock, after both folders have loaded.
            _cachedAssemblies.Clear();
            _rootPath = assemblyRootPath;
            LoadAssembliesByRootPath(Path.Combine(_rootPath, EntitiesSubPath));
            LoadAssembliesByRootPath(Path.Combine(_rootPath, TagValidatorsSubPath));

            lock (_assemblyLock)
            {
                AssemblyStore.CachedAssemblies.Clear();
                foreach (var cachedAssembly in _cachedAssemblies)
                {
                    AssemblyStore.CachedAssemblies.Add(cachedAssembly.Key, cachedAssembly.Value);
                }

                // Sorting by descending key length gives GetNameSpaceNameByType its longest-match
                // order; it must be rebuilt whenever the store changes.
                _sortedNameSpaces = AssemblyStore.CachedAssemblies.Select(p => p.Key).OrderByDescending(p => p.Length)
                    .ToList();
                _cachedAssemblies.Clear();
            }
        }

        private void LoadAssembliesByRootPath(string subRootPath)
        {
            // Throws if the Entities or TagValidators folder is missing under the root.
            var directories = Directory.GetDirectories(subRootPath);
            foreach (var fullPath in directories)
            {
                var namespaceName = new DirectoryInfo(fullPath).Name;
                // Each namespace folder must hold a library named after the folder, for example
                // "X.Y/X.Y.dll".
                var assemblyFullPath = Path.Combine(subRootPath, namespaceName, namespaceName + ".dll");

                Log.Info("assemblyFullPath :: " + assemblyFullPath);
                Log.Info("subRootPath :: " + subRootPath);
                Log.Info("namespaceName :: " + namespaceName);
                Log.Info("fullPath :: " + fullPath);

                // Keyed by folder name, so the same namespace folder under both Entities and
                // TagValidators makes Add throw on the duplicate key and stops the load before the
                // shared store is touched.
                _cachedAssemblies.Add(value: Assembly.LoadFrom(assemblyFullPath), key: namespaceName);
            }
        }

        /// <summary>
        /// Get type contained in an assembly.
        /// </summary>
        /// <param name="typeFullName">Type name string alongside with full namespace.</param>
        /// <returns>Returns type instance contained in the cached assembly.</returns>
        public Type GetType(string typeFullName)
        {
            var nameSpaceName = GetNameSpaceNameByType(typeFullName);
            // Returns null when the chosen library has no type with that full name.
            return AssemblyStore.CachedAssemblies[nameSpaceName].GetType(typeFullName);
        }

        /// <summary>
        /// Walks namespaces longest first, so for a type under both "A.B" and "A.B.C" the deeper
        /// folder "A.B.C" wins. A namespace counts only as the prefix of the type's full name.
        /// </summary>
        private string GetNameSpaceNameByType(string typeFullName)
        {
            foreach (var nameSpaceName in _sortedNameSpaces)
                if (typeFullName.StartsWith(nameSpaceName + "."))
                    return nameSpaceName;

            throw new Exception("Type doesnt exist on loaded assembly");
        }

        /// <summary>
        /// As connection entity is separately loaded, fetch the Type of Connection
        /// </summary>
        /// <returns>Returns connection entity type instance</returns>
        public Type GetConnectionEntityType()
        {
            // Relies on a folder named exactly after the connection namespace having been loaded;
            // otherwise the dictionary lookup throws.
            return AssemblyStore.CachedAssemblies[ConnectionEntityNameSpace].GetType(ConnectionEntityFullName);
        }

        /// <summary>
        /// Get list of norvatec entity type
        /// </summary>
        /// <returns>Returns list of norvatec entity type instances.</returns>
        public List<Type> GetNorvatecEntityTypes()
        {
            // Collects concrete and abstract classes deriving from EntityBase across every loaded
            // library, including validator libraries. GetTypes throws if any type in a library
            // cannot be loaded.
            var norvatecEntities = new List<Type>();
            foreach (var keyValuePair in AssemblyStore.CachedAssemblies)
                norvatecEntities.AddRange(keyValuePair.Value.GetTypes().Where(p =>
                    typeof(EntityBase).IsAssignableFrom(p) && p.IsClass).ToList());
            return norvatecEntities;
        }
    }
}
