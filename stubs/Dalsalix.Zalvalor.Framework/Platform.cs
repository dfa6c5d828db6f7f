// Stand-in for the maker's settings, logging, dependency-mapping and composition helpers (no
// published build exists). Settings come from zalvalor.settings.json beside the program; logs go
// to Serilog; the service locator adapter serves CommonServiceLocator from an IServiceProvider.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CommonServiceLocator;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Newtonsoft.Json;

namespace Dalsalix.Zalvalor.ZalvalorConfig.Provider
{
    public class AppSettings : Dictionary<string, string>
    {
        public string GetValue(string key) => TryGetValue(key, out var value) ? value : null;
    }

    public class AppConfig
    {
        public AppSettings AppSettings { get; set; }
    }

    public interface IZalvalorConfigProvider
    {
        AppConfig GetAppConfig();
    }

    public class FileBasedZalvalorConfigProvider : IZalvalorConfigProvider
    {
        public const string FileName = "zalvalor.settings.json";

        public AppConfig GetAppConfig()
        {
            var path = Path.Combine(AppContext.BaseDirectory, FileName);
            return new AppConfig { AppSettings = JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(path)) };
        }
    }
}

namespace Dalsalix.Zalvalor.Logger.Contract
{
    public interface ILog
    {
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void FatalException(string message, Exception exception);
    }

    public static class LogProvider
    {
        public static ILog GetLogger(string name) => new SerilogLog(name);

        private class SerilogLog : ILog
        {
            private readonly string _name;
            public SerilogLog(string name) => _name = name;
            private Serilog.ILogger Logger => Serilog.Log.ForContext("SourceContext", _name);
            public void Debug(string message) => Logger.Debug(message);
            public void Info(string message) => Logger.Information(message);
            public void Warn(string message) => Logger.Warning(message);
            public void FatalException(string message, Exception exception) => Logger.Fatal(exception, message);
        }
    }
}

namespace Dalsalix.Zalvalor.Infrastructure.DependencyMapper
{
    public enum ObjectLifeStyle
    {
        Transient,
        Scoped,
        Singleton
    }

    /// <summary>
    /// A module's list of service mappings, each with its lifestyle and order.
    /// </summary>
    public abstract class DependencyMapping
    {
        private readonly List<(Type Service, Type Implementation, ObjectLifeStyle LifeStyle, int Order)> _mappings = new List<(Type, Type, ObjectLifeStyle, int)>();

        protected void Add<TService, TImplementation>(ObjectLifeStyle lifeStyle, int order) where TImplementation : TService
        {
            _mappings.Add((typeof(TService), typeof(TImplementation), lifeStyle, order));
        }
    }
}

namespace Dalsalix.Zalvalor.Infrastructure
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers every concrete type of the assemblies that derives from serviceType (an open
        /// generic matches each of its closed forms) as part of that collection, and as itself.
        /// </summary>
        public static void RegisterCollection(this IServiceCollection services, Type serviceType, IEnumerable<Assembly> assemblies)
        {
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract))
            {
                var closedService = ClosedServiceType(type, serviceType);
                if (closedService == null)
                {
                    continue;
                }
                services.AddTransient(closedService, type);
                services.TryAddTransient(type);
            }
        }

        private static Type ClosedServiceType(Type type, Type serviceType)
        {
            if (!serviceType.IsGenericTypeDefinition)
            {
                return serviceType.IsAssignableFrom(type) ? serviceType : null;
            }
            for (var current = type; current != null; current = current.BaseType)
            {
                if (current.IsGenericType && current.GetGenericTypeDefinition() == serviceType)
                {
                    return current;
                }
            }
            return type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == serviceType);
        }
    }

    /// <summary>
    /// Serves CommonServiceLocator from any IServiceProvider; a host sets it with
    /// ServiceLocator.SetLocatorProvider.
    /// </summary>
    public class ServiceProviderServiceLocator : ServiceLocatorImplBase
    {
        private readonly IServiceProvider _serviceProvider;

        public ServiceProviderServiceLocator(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        protected override object DoGetInstance(Type serviceType, string key) => _serviceProvider.GetService(serviceType);

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
        {
            return (IEnumerable<object>)_serviceProvider.GetService(typeof(IEnumerable<>).MakeGenericType(serviceType));
        }
    }
}
