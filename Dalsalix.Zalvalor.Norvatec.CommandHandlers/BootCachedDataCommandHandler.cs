/*
 * Rebuilds cached data for every tenant stored in the classic Mongo repository. Handle reads the
 * tenant records, reduces them to distinct tenant ids and walks them in order. For each id that
 * parses as a Guid it opens an impersonation scope built from that tenant id and one random user
 * id shared by the whole run. Inside that scope it boots an entity cache type chosen by the
 * command's ModelType, then boots column permissions in Redis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Bus.Contracts.Command;
using Dalsalix.Zalvalor.Bus.ServiceBus.Command;
using Dalsalix.Zalvalor.EntityCache.Boot;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.Infrastructure.Repository;
using Dalsalix.Zalvalor.Infrastructure.Repository.Contracts;
using Dalsalix.Zalvalor.Logger.Contract;
using Dalsalix.Zalvalor.Norvatec.Commands;
using Dalsalix.Zalvalor.Norvatec.Models.Domain;
using Dalsalix.Zalvalor.Norvatec.RedisCacheStorage;
using Dalsalix.Zalvalor.Security.Impersonation.Contracts;
using Dalsalix.Zalvalor.Security.Models;
using Dalsalix.Zalvalor.Validator.Contract;

namespace Dalsalix.Zalvalor.Norvatec.CommandHandlers
{
    public class BootCachedDataCommandHandler : ZalvalorCommandHandlerAsync<BootCachedDataCommand>
    {
        public IRedisCacheStorage RedisCacheStorage { get; set; }
        public IImpersonateHelper ImpersonateHelper { get; set; }
        public ClassicMongoRepository ClassicMongoRepository { get; set; }
        public ILog Log { get; set; }
        public IRepository Repository { get; set; }
        public IEntityCacheBootingAbdSyncService EntityCacheBootingService { get; set; }


        public BootCachedDataCommandHandler(
            IRedisCacheStorage redisCacheStorage,
            IImpersonateHelper impersonateHelper,
            ClassicMongoRepository classicMongoRepository,
            ILog log,
            IRepository repository,
            IEntityCacheBootingAbdSyncService entityCacheBootingService
        )
        {
            RedisCacheStorage = redisCacheStorage;
            Repository = repository;
            Log = log;
            ClassicMongoRepository = classicMongoRepository;
            ImpersonateHelper = impersonateHelper;
            EntityCacheBootingService = entityCacheBootingService;
        }

        /// <summary>
        /// Returns a new, empty validation result without looking at the command.
        /// </summary>
        public override Task<ZalvalorValidationResult> Validate(BootCachedDataCommand command)
        {
            return Task.FromResult(new ZalvalorValidationResult());
        }

        /// <summary>
        /// Reports Success = true even when booting a tenant failed, which shows up only in the
        /// log; a failure to load the tenants reports Success = false.
        /// </summary>
        public override async Task<CommandResponse> Handle(BootCachedDataCommand command)
        {
            try
            {
                // Distinct compares the ids as ordinal strings, so "ABC…" and "abc…" both stay in
                // the list, both parse to the same Guid below, and that tenant is booted twice.
                // ToList reads every tenant before the loop starts, so a read failure lands in the
                // outer catch.
                List<string> tenantIds = ClassicMongoRepository.GetItems<Tenant>().Select(p => p.TenantId).Distinct().ToList();

                // Created once per run, so every tenant is impersonated with the same random user
                // id rather than a user taken from tenant data.
                Guid tempUserId = Guid.NewGuid();

                foreach (string tenantId in tenantIds)
                {
                    try
                    {
                        Guid tId;
                        // An id that is not a Guid, such as an empty string, is never booted and
                        // gets only the warning below.
                        if (Guid.TryParse(tenantId, out tId))
                        {
                            // The using block disposes the impersonation scope when the block
                            // ends, even when a boot throws, so the next tenant starts without it.
                            using (ImpersonateHelper.ImpersonateBy(new AuthData(tId, tempUserId)))
                            {
                                // Any ModelType other than ReadModel takes the else branch.
                                if (command.ModelType == ModelTypeEnum.ReadModel)
                                {
                                    await EntityCacheBootingService.Boot<UserReadableData>("EntityName");
                                }
                                else
                                {
                                    await EntityCacheBootingService.Boot<EntityDefaultPermissionSettings>("EntityName");
                                }

                                // Runs after either entity cache boot, and only if that boot did
                                // not throw.
                                await RedisCacheStorage.Boot<EntityColumnPermisssion>("EntityName");

                                Log.Info($"{command.ModelType} Boot (Caching) done for {tId}");
                            }
                        }
                        else
                        {
                            Log.Warn($"{command.ModelType} Boot (Caching) Failed for invalid tenantId {tenantId}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from booting one tenant is logged with its message. The
                        // loop then moves on to the next tenant.
                        Log.Warn($"{command.ModelType} Boot (Caching) Failed for tenantId {tenantId}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only when listing tenants fails, and then nothing was booted.
                Log.FatalException("Failed to boot cached data", ex);
                return new CommandResponse { Success = false };
            }

            // Reached after the loop whenever the tenant list loaded, even if every single tenant
            // failed.
            Log.Info("Boot done for all tenants..");

            return new CommandResponse
            {
                Success = true
            };
        }
    }
}
