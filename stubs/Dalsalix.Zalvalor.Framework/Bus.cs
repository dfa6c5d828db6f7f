// Stand-in for the maker's command/query bus (no published build exists). Send and Query resolve
// the processor registered for the message from the service locator the host sets, validate the
// message, and handle it only when it is valid. Events are handed to the media bus.
using System;
using System.Threading.Tasks;
using CommonServiceLocator;
using Dalsalix.Zalvalor.Bus.Contracts.Command;
using Dalsalix.Zalvalor.Bus.Contracts.Query;
using Dalsalix.Zalvalor.Events;
using Dalsalix.Zalvalor.Logger.Contract;
using Dalsalix.Zalvalor.Validator.Contract;

namespace Dalsalix.Zalvalor.Bus.Contracts.Command
{
    public abstract class ZalvalorCommand
    {
    }

    public class CommandResponse
    {
        public bool Success { get; set; }
        public object Result { get; set; }
        public ZalvalorValidationResult ValidationResult { get; set; }
    }
}

namespace Dalsalix.Zalvalor.Bus.Contracts.Query
{
    public abstract class ZalvalorQuery<TResult>
    {
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
    }

    public class QueryResponse<TResult>
    {
        public TResult Data { get; set; }
        public bool Success { get; set; }
        public int TotalCount { get; set; }
        public string ErrorMessage { get; set; }
        public ZalvalorValidationResult ValidationResult { get; set; }
    }
}

namespace Dalsalix.Zalvalor.Bus.Contracts
{
    public interface ICommandProcessor<TCommand> where TCommand : ZalvalorCommand
    {
        Task<CommandResponse> Process(TCommand command);
    }

    public interface IQueryProcessor<TResult, TQuery> where TQuery : ZalvalorQuery<TResult>
    {
        Task<QueryResponse<TResult>> Process(TQuery query);
    }

    public interface IZalvalorInmemoryBus
    {
        Task<CommandResponse> Send<TCommand>(TCommand command) where TCommand : ZalvalorCommand;
        Task<QueryResponse<TResult>> Query<TResult>(ZalvalorQuery<TResult> query);
    }

    public interface IZalvalorBus : IZalvalorInmemoryBus
    {
        Task PublishUsingMedia(GenericEvent genericEvent);
    }

    public interface IMassTransitBus
    {
        Task Publish(GenericEvent genericEvent);
    }
}

namespace Dalsalix.Zalvalor.Bus.ServiceBus.Command
{
    public abstract class ZalvalorCommandHandlerAsync<TCommand> : Contracts.ICommandProcessor<TCommand> where TCommand : ZalvalorCommand
    {
        public abstract Task<ZalvalorValidationResult> Validate(TCommand command);
        public abstract Task<CommandResponse> Handle(TCommand command);

        public async Task<CommandResponse> Process(TCommand command)
        {
            var validationResult = await Validate(command);
            return validationResult.IsValid
                ? await Handle(command)
                : new CommandResponse { Success = false, ValidationResult = validationResult };
        }
    }
}

namespace Dalsalix.Zalvalor.Bus.ServiceBus.Query
{
    public abstract class ZalvalorQueryHandlerAsync<TResult, TQuery> : Contracts.IQueryProcessor<TResult, TQuery> where TQuery : ZalvalorQuery<TResult>
    {
        public abstract Task<ZalvalorValidationResult> Validate(TQuery query);
        public abstract Task<QueryResponse<TResult>> Handle(TQuery query);

        public async Task<QueryResponse<TResult>> Process(TQuery query)
        {
            var validationResult = await Validate(query);
            return validationResult.IsValid
                ? await Handle(query)
                : new QueryResponse<TResult> { Success = false, ValidationResult = validationResult };
        }
    }

    public abstract class ZalvalorQueryHandler<TResult, TQuery> : Contracts.IQueryProcessor<TResult, TQuery> where TQuery : ZalvalorQuery<TResult>
    {
        public abstract ZalvalorValidationResult Validate(TQuery query);
        public abstract QueryResponse<TResult> Handle(TQuery query);

        public Task<QueryResponse<TResult>> Process(TQuery query)
        {
            var validationResult = Validate(query);
            return Task.FromResult(validationResult.IsValid
                ? Handle(query)
                : new QueryResponse<TResult> { Success = false, ValidationResult = validationResult });
        }
    }
}

namespace Dalsalix.Zalvalor.Bus.ServiceBus.Bus
{
    /// <summary>
    /// Dispatches in process to the processor that the container holds for the message type.
    /// </summary>
    public class ZalvalorInmemoryBus : Contracts.IZalvalorInmemoryBus
    {
        public Task<CommandResponse> Send<TCommand>(TCommand command) where TCommand : ZalvalorCommand
        {
            return ServiceLocator.Current.GetInstance<Contracts.ICommandProcessor<TCommand>>().Process(command);
        }

        public Task<QueryResponse<TResult>> Query<TResult>(ZalvalorQuery<TResult> query)
        {
            var processorType = typeof(Contracts.IQueryProcessor<,>).MakeGenericType(typeof(TResult), query.GetType());
            var processor = ServiceLocator.Current.GetInstance(processorType);
            return (Task<QueryResponse<TResult>>)processorType.GetMethod("Process").Invoke(processor, new object[] { query });
        }
    }

    public class ZalvalorBus : Contracts.IZalvalorBus
    {
        private readonly Contracts.IZalvalorInmemoryBus _inmemoryBus;
        private readonly Contracts.IMassTransitBus _massTransitBus;

        public ZalvalorBus(Contracts.IZalvalorInmemoryBus inmemoryBus, Contracts.IMassTransitBus massTransitBus)
        {
            _inmemoryBus = inmemoryBus;
            _massTransitBus = massTransitBus;
        }

        public Task<CommandResponse> Send<TCommand>(TCommand command) where TCommand : ZalvalorCommand => _inmemoryBus.Send(command);

        public Task<QueryResponse<TResult>> Query<TResult>(ZalvalorQuery<TResult> query) => _inmemoryBus.Query(query);

        public Task PublishUsingMedia(GenericEvent genericEvent) => _massTransitBus.Publish(genericEvent);
    }
}

namespace Dalsalix.Zalvalor.Bus.ServiceBusHost.RabbitMq
{
    /// <summary>
    /// Stand-in for the message broker that other services listen on: each published event is
    /// written to the log with its type and payloads.
    /// </summary>
    public class RabbitMqMassTransitBus : Contracts.IMassTransitBus
    {
        private readonly ILog _log;

        public RabbitMqMassTransitBus(ILog log)
        {
            _log = log;
        }

        public Task Publish(GenericEvent genericEvent)
        {
            _log.Info($"Published {genericEvent.EventType}: {genericEvent.EventTriggeredByJsonPayload} {genericEvent.JsonPayload}");
            return Task.CompletedTask;
        }
    }
}

namespace Dalsalix.Zalvalor.Events
{
    public class GenericEvent
    {
        public string EventType { get; set; }
        public string EventTriggeredByJsonPayload { get; set; }
        public string JsonPayload { get; set; }
    }
}
