// Example host: does a host's part and no more. It builds a container with AddPlatformDataService,
// sets the service locator, acts as the tenant, user and roles given on its command line, sends
// one command or query and prints the response as JSON.
//
// Usage: Backend.Example --tenant GUID --user GUID [--roles a,b] [--session ID] TypeName 'JSON'
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommonServiceLocator;
using Dalsalix.Zalvalor.Bus.Contracts;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Norvatec.AssemblyServices;
using Dalsalix.Zalvalor.Norvatec.Client.Abstraction;
using Dalsalix.Zalvalor.Norvatec.Client.Extension;
using Dalsalix.Zalvalor.Norvatec.Commands;
using Dalsalix.Zalvalor.Norvatec.Queries;
using Dalsalix.Zalvalor.Security.Impersonation.Contracts;
using Dalsalix.Zalvalor.Security.Models;
using MetaDataContracts;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using Serilog.Events;

public static class Program
{
    /// <summary>
    /// Message types the second-to-last argument may name; Main picks one with Single on the simple
    /// type name, so an unknown name throws InvalidOperationException.
    /// </summary>
    private static readonly Type[] MessageTypes =
    {
        typeof(GenericInsertCommand), typeof(GenericUpdateCommand), typeof(GenericPushUpdateCommand), typeof(GenericDeleteCommand),
        typeof(ChangeSecurityPermissionCommand), typeof(BootCachedDataCommand), typeof(SyncCachedDataCommand),
        typeof(GenericMongoQuery), typeof(AggregateQuery)
    };

    public static async Task Main(string[] args)
    {
        // NorvatecAssemblyPath in the settings is relative to the program's folder.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        // Every log event goes to stderr, since standardErrorFromLevel is Verbose, the lowest
        // level, so stdout holds only the printed response.
        Log.Logger = new LoggerConfiguration().MinimumLevel.Information()
            .WriteTo.Console(standardErrorFromLevel: LogEventLevel.Verbose).CreateLogger();

        var services = new ServiceCollection();
        services.AddPlatformDataService();
        var provider = services.BuildServiceProvider();
        // Must run before Send, since the bus resolves processors through ServiceLocator.Current.
        ServiceLocator.SetLocatorProvider(() => new ServiceProviderServiceLocator(provider));

        // Gives the argument after the named flag, or null when the flag is absent; for "--user U"
        // it gives U, and a missing --tenant or --user makes Guid.Parse throw.
        string Option(string name) => Array.IndexOf(args, name) is var i && i >= 0 ? args[i + 1] : null;
        var authData = new AuthData(Guid.Parse(Option("--tenant")), Guid.Parse(Option("--user")))
        {
            // Without --roles the list is empty, and "a,,b" gives a and b because empty entries
            // are dropped; any --session value also sets HasDynamicRole.
            Roles = (Option("--roles") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList(),
            SessionId = Option("--session"),
            HasDynamicRole = Option("--session") != null
        };
        // The JSON is always the last argument and the type name the one before it, however many
        // flags come first.
        var json = JObject.Parse(args[^1]);
        var message = json.ToObject(MessageTypes.Single(t => t.Name == args[^2]));

        // Sending and printing both run inside the impersonation, which ends when the using block
        // disposes the scope ImpersonateBy returned.
        using (provider.GetService<IImpersonateHelper>().ImpersonateBy(authData))
        {
            var response = await Send(provider, message, json);
            Console.WriteLine(JsonConvert.SerializeObject(response, Formatting.Indented));
        }
    }

    private static async Task<object> Send(IServiceProvider provider, object message, JObject json)
    {
        var client = provider.GetService<IPDSClient>();
        // Routes by runtime type: the seven client calls go through IPDSClient and the two cache
        // commands go straight to the bus; the default branch casts, relying on MessageTypes
        // holding no other type.
        switch (message)
        {
            case GenericInsertCommand command:
                // EntityData is read again from the raw JSON as the concrete type the assembly
                // loader resolves from TypeFullName, because the first ToObject pass only knew the
                // property's declared type.
                command.EntityData = (EntityBase)json["EntityData"].ToObject(provider.GetService<IAssemblyLoaderService>().GetType(command.TypeFullName));
                return await client.GenericInsert(command);
            case GenericUpdateCommand command: return await client.GenericUpdate(command);
            case GenericPushUpdateCommand command: return await client.GenericPushUpdate(command);
            case GenericDeleteCommand command: return await client.GenericDelete(command);
            case ChangeSecurityPermissionCommand command: return await client.ChangeSecurityPermission(command);
            case GenericMongoQuery query:
                // EntityMeta is looked up only when the JSON gave none, searching all metadata by
                // FullName; Single throws when no entry or several entries match.
                query.EntityMeta ??= provider.GetService<IEntityMetaDataProvider>().Get(true).Single(m => m.FullName == query.TypeFullName);
                return await client.GetByGenericMongoQuery(query);
            case AggregateQuery query: return await client.GetByAggregateQuery(query);
            case BootCachedDataCommand command: return await provider.GetService<IZalvalorBus>().Send(command);
            default: return await provider.GetService<IZalvalorBus>().Send((SyncCachedDataCommand)message);
        }
    }
}
