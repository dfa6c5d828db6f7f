/*
 * Runs cache syncs once for each distinct tenant id read from the Tenant items in Mongo. Each
 * tenant's work runs inside an impersonation scope built from that tenant id and a user id
 * generated for the run. The command's ModelType chooses which entity-cache sync runs, and then
 * the Redis column-permission sync follows. Failures are logged per tenant, and the loop continues
 * with the next one.
 */
using MongoDB.Bson;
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
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Norvatec.CommandHandlers
{
    public class SyncCachedDataCommandHandler : ZalvalorCommandHandlerAsync<SyncCachedDataCommand>
    {
        public IImpersonateHelper ImpersonateHelper { get; set; }
        public ClassicMongoRepository ClassicMongoRepository { get; set; }
        public ILog Log { get; set; }
        public IRepository Repository { get; set; }
        public IEntityCacheBootingAbdSyncService EntityCacheBootingService { get; set; }
        public IRedisCacheStorage RedisCacheStorage { get; set; }
        public SyncCachedDataCommandHandler(IRedisCacheStorage redisCacheStorage, IImpersonateHelper impersonateHelper, ClassicMongoRepository classicMongoRepository, ILog log, IRepository repository, IEntityCacheBootingAbdSyncService entityCacheBootingService)
        {
            RedisCacheStorage = redisCacheStorage;
            Repository = repository;
            Log = log;
            ClassicMongoRepository = classicMongoRepository;
            ImpersonateHelper = impersonateHelper;
            EntityCacheBootingService = entityCacheBootingService;
        }
        public override Task<ZalvalorValidationResult> Validate(SyncCachedDataCommand command)
        {
            // Validation accepts every command, so Handle runs whatever the ModelType value is.
            return Task.FromResult(new ZalvalorValidationResult());
        }
        public async override Task<CommandResponse> Handle(SyncCachedDataCommand command)
        {
            try
            {
                // Tenant ids are read as strings and deduplicated, so two Tenant items with the
                // same id sync that tenant once. An empty list skips the loop and still returns
                // success.
                var tenants = ClassicMongoRepository.GetItems<Tenant>().Select(p => p.TenantId).Distinct().ToList();
                // A single random user id is made per command and reused for every tenant's
                // impersonation.
                var tempUserId = Guid.NewGuid();
                foreach (var tenant in tenants)
                {
                    try
                    {
                        Guid tenantId;
                        // Ids that are not valid Guids get no impersonation and no sync; they are
                        // only logged as warnings.
                        if (Guid.TryParse(tenant, out tenantId))
                        {
                            // The using block disposes the scope before the next tenant, so each
                            // tenant's syncs run only under that tenant's id.
                            using (ImpersonateHelper.ImpersonateBy(new AuthData(tenantId, tempUserId)))
                            {
                                // Any ModelType other than ReadModel takes the permission-settings
                                // branch.
                                if (command.ModelType == ModelTypeEnum.ReadModel)
                                    await EntityCacheBootingService.Sync<UserReadableData>();
                                else
                                    await EntityCacheBootingService.Sync<EntityDefaultPermissionSettings>();
                                // This sync runs for both model types, after the model-specific
                                // one; if that earlier call throws, this one is skipped for the
                                // tenant.
                                await RedisCacheStorage.Sync<EntityColumnPermisssion>("EntityName");
                                Log.Info($"Sync (Caching) done for {tenant}");
                            }
                        }
                        else
                        {
                            Log.Warn($"{command.ModelType} Sync (Caching) Failed for invalid tenantId {tenant}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception for one tenant is logged with its message and swallowed so
                        // the loop moves on to the rest.
                        Log.Warn($"{command.ModelType} Sync (Caching) Failed for tenantId {tenant}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Only a failure outside the per-tenant loop, such as loading tenants, lands here,
                // and then nothing was synced.
                Log.FatalException("Failed to Sync cached data", ex);
                return new CommandResponse() { Success = false };
            }

            // Reached only if loading the tenant ids succeeded, because a failure there returns
            // early from the outer catch.
            Log.Info("Sync done for all tenants..");
            // Success is reported even after per-tenant failures; only the log shows them.
            return new CommandResponse() { Success = true };
        }
    }
}
