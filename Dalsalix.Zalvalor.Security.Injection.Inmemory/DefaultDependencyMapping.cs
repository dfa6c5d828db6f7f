/*
 * Registers the in-memory row-level security injection as the transient implementation of
 * IRowLevelSecurityInjection, so each resolution gets a new instance.
 */
using Dalsalix.Zalvalor.Infrastructure.DependencyMapper;
using Dalsalix.Zalvalor.Security.Injection.Contract;

namespace Dalsalix.Zalvalor.Security.Injection.Inmemory
{
    public class DefaultDependencyMapping : DependencyMapping
    {
        public DefaultDependencyMapping()
        {
            Add<IRowLevelSecurityInjection, RowlevelSecurityInjectionInmemory>(ObjectLifeStyle.Transient, 1);
        }
    }
}
