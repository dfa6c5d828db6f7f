/*
 * Registers the Norvatec data service into either a SimpleInjector Container or a Microsoft
 * IServiceCollection, and both public AddPlatformDataService overloads run the same three steps in
 * the same order. First, a loader reads the folder named by the NorvatecAssemblyPath app setting,
 * which fills AssemblyStore.CachedAssemblies. Next, security, cache, command, query, validator,
 * repository, bus and client services are registered, with matching lifestyles in the two
 * containers. Last, tag validators taken from the cached assemblies are registered as collections,
 * so loading has to happen before that final step.
 */
using System;
using Dalsalix.Zalvalor.ZalvalorConfig.Provider;
using Microsoft.Extensions.DependencyInjection;
using SimpleInjector;
using System.Reflection;
using Dalsalix.Zalvalor.Bus.Contracts;
using Dalsalix.Zalvalor.Bus.ServiceBus.Bus;
using Dalsalix.Zalvalor.Bus.ServiceBusHost.RabbitMq;
using Dalsalix.Zalvalor.CacheStore.Redis;
using Dalsalix.Zalvalor.EntityCache;
using Dalsalix.Zalvalor.EntityCache.Boot;
using Dalsalix.Zalvalor.EntityCache.Contracts;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Infrastructure.Repository;
using Dalsalix.Zalvalor.Logger.Contract;
using Dalsalix.Zalvalor.Norvatec.AssemblyServices;
using Serilog;
using Dalsalix.Zalvalor.Norvatec.Client.Abstraction;
using Dalsalix.Zalvalor.Norvatec.CommandHandlers;
using Dalsalix.Zalvalor.Norvatec.Commands;
using Dalsalix.Zalvalor.Norvatec.Models;
using Dalsalix.Zalvalor.Norvatec.Queries;
using Dalsalix.Zalvalor.Norvatec.QueryHandlers;
using Dalsalix.Zalvalor.Norvatec.RedisCacheStorage;
using Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure;
using Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure.Contracts;
using Dalsalix.Zalvalor.Security.Claims;
using Dalsalix.Zalvalor.Security.ContextInitializer;
using Dalsalix.Zalvalor.Security.ContextInitializer.Contracts;
using Dalsalix.Zalvalor.Security.Impersonation;
using Dalsalix.Zalvalor.Security.Impersonation.Contracts;
using Dalsalix.Zalvalor.Security.Injection.Contract;
using Dalsalix.Zalvalor.Security.Injection.DefaultValue;
using Dalsalix.Zalvalor.Security.Injection.Inmemory;
using Dalsalix.Zalvalor.Security.Injection.RowlevelSecurity;
using Dalsalix.Zalvalor.Security.TokenGenerator;
using System.Linq;
using Dalsalix.Zalvalor.Validator.Contract;
using Validators.Commands;
using Validators.Queries;
using MetaDataContracts;
using EntityBasedMetaData;
using Validators.Security;

namespace Dalsalix.Zalvalor.Norvatec.Client.Extension
{
    public static class NORVATECClientExtension
    {   
        /// <summary>
        /// Entry point for SimpleInjector hosts. It must run before the container is verified or
        /// locked, because it registers services.
        /// </summary>
        public static void AddPlatformDataService(this Container container)
        {   
            
            AddApplicationServices(container);
        }

        /// <summary>
        /// Registrations with no lifestyle argument get the container's default lifestyle, which is
        /// transient unless the host changed Options.DefaultLifestyle. The IServiceCollection
        /// overload uses AddTransient for those same services, so a lifestyle change here should be
        /// made there too.
        /// </summary>
        private static void AddApplicationServices(Container container)
        {
            // The delegate runs on first resolve, and the singleton lifestyle keeps that one
            // logger for the container's lifetime. The loader created below gets a second logger
            // from a separate GetLogger call with the same name.
            container.Register<ILog>(() => LogProvider.GetLogger("GraphQl_WriterWebService"), Lifestyle.Singleton);

            // This is the loader the rest of the application resolves. It is a different instance
            // from the one built just below for loading, so state held by that loader is not
            // shared with it.
            container.Register<IAssemblyLoaderService, AssemblyLoaderService>(Lifestyle.Singleton);
            // Loads through a loader of its own, because SimpleInjector locks the container at its
            // first resolve. The loader must run now, because RegisterAssemblies at the end reads
            // AssemblyStore.CachedAssemblies, which only fills once the configured folder has been
            // loaded. Move this call after that method and no tag validators get registered.
            LoadAssemblies(new AssemblyLoaderService(LogProvider.GetLogger("GraphQl_WriterWebService")));

            // Scoped registrations need Options.DefaultScopedLifestyle set on the container before
            // this method runs, and they resolve only inside an active scope.
            container.Register<IImpersonateHelper, ImpersonateHelper>(Lifestyle.Scoped);
            container.Register<ISecurityDataProvider, SecurityDataProviderFromAuthInfo>(Lifestyle.Scoped);
            container.Register<ISecurityContextInitializer, SecurityContextInitializer>(Lifestyle.Scoped);
            container.Register<ISecurityClaimSetter, SecurityClaimSetterToAuthInfo>(Lifestyle.Scoped);
            container.Register<IRequestInfoInitializer, RequestInfoInitializer>(Lifestyle.Scoped);
            container.Register<IOauthAccessTokenGenerator, OauthAccessTokenGeneratorUsingSts>(Lifestyle.Scoped);

            container.Register<IKeyBuilder, KeyBuilder>();
            container.Register<IEntityCache, EntityCache.EntityCache>();
            container.Register<IEntityCacheBootingAbdSyncService, EntityCacheBootingAbdSyncService>();
            container.Register<IRedisCacheStorage, RedisCacheStorage.RedisCacheStorage>();
            // Each command type maps to exactly one ICommandProcessor. SimpleInjector throws on a
            // second registration for the same service unless overriding is enabled.
            container.Register<ICommandProcessor<ChangeSecurityPermissionCommand>, ChangeSecurityPermissionCommandHandler>();
            container.Register<ICommandProcessor<GenericDeleteCommand>,GenericDeleteCommandHandler>();
            container.Register<ICommandProcessor<GenericInsertCommand>,GenericInsertCommandHandler>();
            container.Register<ICommandProcessor<GenericPushUpdateCommand>,GenericPushUpdateCommandHandler>();
            container.Register<ICommandProcessor<GenericUpdateCommand>,GenericUpdateCommandHandler>();

            container.Register<IQueryProcessor<object, AggregateQuery>, AggregateQueryHandler>();
            container.Register<IQueryProcessor<object, GenericMongoQuery>, GenericMongoQueryHandler>();
            // Validators are resolved by the exact type they check, so each one is used only where
            // something asks for IZalvalorValidator of that type.
            container.Register<IZalvalorValidator<AggregateQuery>, AggregateQueryValidator>();
            container.Register<IZalvalorValidator<GenericQuery>, GenericQueryValidator>();
            container.Register<IZalvalorValidator<GenericDeleteCommand>, GenericDeleteCommandValidator>();
            container.Register<IZalvalorValidator<ChangeSecurityPermissionCommand>, ChangeSecurityPermissionCommandValidator>();
            container.Register<IZalvalorValidator<RowLevelSecurityValidatorModel>, RowLevelSecurityValidator>();

            container.Register<MongoRepository>();
            // Two IRepository interfaces meet here. This unqualified one is served by the
            // Repository wrapper, whose constructor takes
            // Infrastructure.Repository.Contracts.IRepository, and that interface is mapped to
            // MongoRepository further down. Reads through the wrapper therefore reach
            // MongoRepository, while the wrapper's write methods throw NotSupportedException.
            container.Register<IRepository, Repository>();
            container.Register<IDefaultValueInjection, DefaultValueInjection>();
            container.Register<IRowLevelSecurityInjection, RowlevelSecurityInjectionInmemory>();
            // LoadAssemblies builds its own FileBasedZalvalorConfigProvider, so the assembly path
            // is read apart from this singleton registration.
            container.Register<IZalvalorConfigProvider, FileBasedZalvalorConfigProvider>(Lifestyle.Singleton);
            container.Register<Infrastructure.Repository.Contracts.IDbConnectionSettingsProvider, DbConnectionSettingsProvider>();
            container.Register<Infrastructure.Repository.Contracts.IRepository, MongoRepository>();
            container.Register<ClassicMongoRepository>();
            container.Register<RedisStore>(Lifestyle.Singleton);
            container.Register<RoleInterpretor>();
            container.Register<TagValidator>();
            container.Register<ICommandProcessor<BootCachedDataCommand>, BootCachedDataCommandHandler>();
            container.Register<ICommandProcessor<SyncCachedDataCommand>, SyncCachedDataCommandHandler>();

            container.Register<IEntityMetaDataProvider, NorvatecEntityMetaDataProvider>(Lifestyle.Singleton);


            
            // The buses and the client share the singleton lifestyle. NORVATECClient keeps the
            // IZalvalorBus it receives, so every call made through IPDSClient goes to this one bus
            // instance.
            container.Register<IZalvalorInmemoryBus, ZalvalorInmemoryBus>(Lifestyle.Singleton);
            container.Register<IZalvalorBus, ZalvalorBus>(Lifestyle.Singleton);
            container.Register<IMassTransitBus, RabbitMqMassTransitBus>(Lifestyle.Singleton);
            container.Register<IPDSClient,NORVATECClient>(Lifestyle.Singleton);
           

            container.Register<ISecurityContextProvider, SecurityContextProvider>();
            container.Register<ITagValidatorRegistry, TagValidatorRegistry>();
            container.Register<ITagBasedValidatorProvider, TagBasedValidatorProvider>();
            container.Register<ITagBasedValidationEngine, TagBasedValidationEngine>();
            container.Register<IValidationRepository, ValidationRepository>();
            container.Register<IBaseEntityValidator, BaseEntityValidator>();

            RegisterAssemblies(container);
        }

        /// <summary>
        /// Reads NorvatecAssemblyPath through a new config provider rather than through either
        /// container, then passes the path to the loader.
        /// </summary>
        private static void LoadAssemblies(IAssemblyLoaderService service)
        {
           string path = new FileBasedZalvalorConfigProvider().GetAppConfig().AppSettings.GetValue("NorvatecAssemblyPath");

            service.LoadAssemblies(path);

            // Logs through Serilog's static Log.Logger, not the registered ILog. If the host has
            // not configured Log.Logger yet, Serilog's default logger drops this message.
            Log.Logger.Debug("Assembly Loading Done...");
        }

        /// <summary>
        /// Keeps entries whose key contains TagValidator, using an ordinal, case-sensitive match,
        /// and drops any key containing Dalsalix.Zalvalor.GraphQL.TagValidator. For example,
        /// Norvatec.TagValidator.Orders passes, Norvatec.tagvalidator.Orders fails on case, and
        /// Dalsalix.Zalvalor.GraphQL.TagValidator.Core is excluded. The same list is registered
        /// under both the open generic and the non-generic validator interface. SimpleInjector
        /// rejects a second collection registration for the same type unless overriding is allowed,
        /// so this runs once per container.
        /// </summary>
        private static void RegisterAssemblies(Container container)
        {
            var tagValidators = AssemblyStore.CachedAssemblies.Where(x => x.Key.Contains("TagValidator") && (!x.Key.Contains("Dalsalix.Zalvalor.GraphQL.TagValidator"))).Select(x => x.Value).ToList();
            var asignableTypeForValidators = typeof(ITagSpecificValidator<>);
            Type tagValidatorInterface = typeof(ITagSpecificValidator);
            container.Collection.Register(asignableTypeForValidators, tagValidators);
            container.Collection.Register(tagValidatorInterface, tagValidators);
        }

        /// <summary>
        /// Applies the same key filter and registers the same list under both interfaces, this time
        /// for IServiceCollection. The filter strings are written out twice, so a change to one
        /// overload must be repeated in the other.
        /// </summary>
        private static void RegisterAssemblies(IServiceCollection container)
        {
            var tagValidators = AssemblyStore.CachedAssemblies.Where(x => x.Key.Contains("TagValidator") && (!x.Key.Contains("Dalsalix.Zalvalor.GraphQL.TagValidator"))).Select(x => x.Value).ToList();
            var asignableTypeForValidators = typeof(ITagSpecificValidator<>);
            Type tagValidatorInterface = typeof(ITagSpecificValidator);
            container.RegisterCollection(asignableTypeForValidators, tagValidators);
            container.RegisterCollection(tagValidatorInterface, tagValidators);
        }

        /// <summary>
        /// Entry point for Microsoft DI hosts. It must run while the collection is still being
        /// filled, because it adds descriptors and builds a temporary provider from those added so
        /// far.
        /// </summary>
        public static void AddPlatformDataService(this IServiceCollection container)
        {
            
            AddApplicationServices(container);
        }

        private static void AddApplicationServices(IServiceCollection container)
        {
            // Unlike the SimpleInjector path, the logger is created right here at registration,
            // and that single instance is shared. Microsoft DI does not dispose instances that it
            // was handed rather than created.
            container.AddSingleton<ILog>(LogProvider.GetLogger("GraphQl_WriterWebService"));
            container.AddSingleton<IAssemblyLoaderService, AssemblyLoaderService>();

            // Builds a throwaway provider from the two registrations made so far, only to obtain a
            // loader, so that assemblies are loaded before RegisterAssemblies runs. If this moved
            // above the IAssemblyLoaderService registration, GetService would return null and
            // LoadAssemblies would throw NullReferenceException. This provider and its loader stay
            // separate from the provider the host builds later.
            LoadAssemblies(container.BuildServiceProvider().GetService<IAssemblyLoaderService>());

            container.AddScoped<IImpersonateHelper, ImpersonateHelper>();
            container.AddScoped<ISecurityDataProvider, SecurityDataProviderFromAuthInfo>();
            container.AddScoped<ISecurityContextInitializer, SecurityContextInitializer>();
            container.AddScoped<ISecurityClaimSetter, SecurityClaimSetterToAuthInfo>();
            container.AddScoped<IRequestInfoInitializer, RequestInfoInitializer>();
            container.AddScoped<IOauthAccessTokenGenerator, OauthAccessTokenGeneratorUsingSts>();

            container.AddTransient<IKeyBuilder, KeyBuilder>();
            container.AddTransient<IEntityCache, EntityCache.EntityCache>();
            container.AddTransient<IEntityCacheBootingAbdSyncService, EntityCacheBootingAbdSyncService>();
            container.AddTransient<IRedisCacheStorage, RedisCacheStorage.RedisCacheStorage>();
            container.AddTransient<ICommandProcessor<ChangeSecurityPermissionCommand>, ChangeSecurityPermissionCommandHandler>();
            container.AddTransient<ICommandProcessor<GenericDeleteCommand>, GenericDeleteCommandHandler>();
            container.AddTransient<ICommandProcessor<GenericInsertCommand>, GenericInsertCommandHandler>();
            container.AddTransient<ICommandProcessor<GenericPushUpdateCommand>, GenericPushUpdateCommandHandler>();
            container.AddTransient<ICommandProcessor<GenericUpdateCommand>, GenericUpdateCommandHandler>();

            container.AddTransient<IQueryProcessor<object, AggregateQuery>, AggregateQueryHandler>();
            container.AddTransient<IQueryProcessor<object, GenericMongoQuery>, GenericMongoQueryHandler>();
            container.AddTransient<IZalvalorValidator<AggregateQuery>, AggregateQueryValidator>();
            container.AddTransient<IZalvalorValidator<GenericQuery>, GenericQueryValidator>();
            container.AddTransient<IZalvalorValidator<GenericDeleteCommand>, GenericDeleteCommandValidator>();
            container.AddTransient<IZalvalorValidator<ChangeSecurityPermissionCommand>, ChangeSecurityPermissionCommandValidator>();
            container.AddTransient<IZalvalorValidator<RowLevelSecurityValidatorModel>, RowLevelSecurityValidator>();

            container.AddTransient<MongoRepository>();
            container.AddTransient<IRepository, Repository>();
            container.AddTransient<IDefaultValueInjection, DefaultValueInjection>();
            container.AddTransient<IRowLevelSecurityInjection, RowlevelSecurityInjectionInmemory>();
            container.AddSingleton<IZalvalorConfigProvider, FileBasedZalvalorConfigProvider>();
            container.AddTransient<Infrastructure.Repository.Contracts.IDbConnectionSettingsProvider, DbConnectionSettingsProvider>();
            container.AddTransient<Infrastructure.Repository.Contracts.IRepository, MongoRepository>();
            container.AddTransient<ClassicMongoRepository>();
            container.AddSingleton<RedisStore>();
            container.AddTransient<RoleInterpretor>();
            container.AddTransient<TagValidator>();
            container.AddTransient<ICommandProcessor<BootCachedDataCommand>, BootCachedDataCommandHandler>();
            container.AddTransient<ICommandProcessor<SyncCachedDataCommand>, SyncCachedDataCommandHandler>();

            container.AddSingleton<IEntityMetaDataProvider, NorvatecEntityMetaDataProvider>();


            
            container.AddSingleton<IZalvalorInmemoryBus, ZalvalorInmemoryBus>();
            container.AddSingleton<IZalvalorBus, ZalvalorBus>();
            container.AddSingleton<IMassTransitBus, RabbitMqMassTransitBus>();
            container.AddSingleton<IPDSClient,NORVATECClient>();
            
            container.AddTransient<ISecurityContextProvider, SecurityContextProvider>();
            container.AddTransient<ITagValidatorRegistry, TagValidatorRegistry>();
            container.AddTransient<ITagBasedValidatorProvider, TagBasedValidatorProvider>();
            container.AddTransient<ITagBasedValidationEngine, TagBasedValidationEngine>();
            container.AddTransient<IValidationRepository, ValidationRepository>();
            container.AddTransient<IBaseEntityValidator, BaseEntityValidator>();

            // Runs after the load above has filled AssemblyStore.CachedAssemblies, and takes
            // whatever that store holds at this moment.
            RegisterAssemblies(container);
        }
        
    }
}
