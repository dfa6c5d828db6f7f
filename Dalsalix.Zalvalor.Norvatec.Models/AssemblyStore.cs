/*
 * A single process-wide, settable map from string keys to loaded assemblies, shared by every
 * caller.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Dalsalix.Zalvalor.Norvatec.Models
{
    public static class AssemblyStore
    {
        public static Dictionary<string, Assembly> CachedAssemblies { get; set; } = new Dictionary<string, Assembly>();
    }
}
