/*
 * Inserts one entity into a collection and announces it with a "<TypeName>.Created" event.
 * Validate mutates the entity before checking it: it fills in the language, default values and
 * row-level security. Handle then saves the entity exactly as Validate left it, so Validate must
 * run first. The row-level security check for Insert runs before base-entity validation, and when
 * it fails the entity itself is never validated.
 */
using System.Threading.Tasks;
using Newtonsoft.Json;
using Dalsalix.Zalvalor.Bus.Contracts;
using Dalsalix.Zalvalor.Bus.Contracts.Command;
using Dalsalix.Zalvalor.Bus.ServiceBus.Command;
using Dalsalix.Zalvalor.Events;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.Infrastructure.Repository.Contracts;
using Dalsalix.Zalvalor.Norvatec.Commands;
using Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure.Contracts;
using Dalsalix.Zalvalor.Security.Claims;
using Dalsalix.Zalvalor.Security.Injection.Contract;
using Dalsalix.Zalvalor.Validator.Contract;
using Dalsalix.Zalvalor.Validator.Utility;
using Validators.Security;

namespace Dalsalix.Zalvalor.Norvatec.CommandHandlers
{
    public class GenericInsertCommandHandler : ZalvalorCommandHandlerAsync<GenericInsertCommand>
    {
        public IRepository Repository { get; set; }
        public IDefaultValueInjection DefaultValueInjection { get; set; }
        public IRowLevelSecurityInjection RowLevelSecurityInjection { get; set; }
        public IBaseEntityValidator BaseEntityValidator { get; set; }
        public IZalvalorValidator<RowLevelSecurityValidatorModel> RowLevelSecurityValidator { get; set; }
        public IZalvalorBus ZalvalorBus { get; set; }
        public ISecurityDataProvider SecurityDataProvider { get; set; }

        /// <summary>
        /// Used only when the entity has no language set.
        /// </summary>
        private readonly string DefaultLanguage = "en-US";

        public GenericInsertCommandHandler(
             IRepository repository,
             IDefaultValueInjection defaultValueInjection,
             IRowLevelSecurityInjection rowLevelSecurityInjection,
             IBaseEntityValidator baseEntityValidator,
             IZalvalorValidator<RowLevelSecurityValidatorModel> rowLevelSecurityValidator,
             IZalvalorBus zalvalorBus
            )
        {
            DefaultValueInjection = defaultValueInjection;
            RowLevelSecurityInjection = rowLevelSecurityInjection;
            Repository = repository;
            BaseEntityValidator = baseEntityValidator;
            RowLevelSecurityValidator = rowLevelSecurityValidator;
            ZalvalorBus = zalvalorBus;
        }

        public override Task<ZalvalorValidationResult> Validate(GenericInsertCommand command)
        {
            // Mutates command.EntityData in place, so the base validator below and the later save
            // both see the injected values.
            InjectDefaultValues(command.EntityData);

            // Checks only the entity name and the Insert command type; the entity data is not
            // passed to this check.
            ZalvalorValidationResult rowLevelSecurityResult = RowLevelSecurityValidator.PerformValidation(new RowLevelSecurityValidatorModel() { EntityName = command.TypeName, CommandType = Validators.Security.CommandType.Insert });

            if (!rowLevelSecurityResult.IsValid)
            {
                return Task.FromResult(rowLevelSecurityResult);
            }

            // The base validator's result is converted into the handler's validation result type.
            return Task.FromResult(BaseEntityValidator.IsSatisfiedby(command.EntityData, command.TypeName, true).ToZalvalorValidationResult());
        }

        public override async Task<CommandResponse> Handle(GenericInsertCommand command)
        {
            // The collection name is the type name plus "s": TypeName "Order" saves to "Orders".
            // The save runs before the event is published.
            Repository.Save(command.EntityData, command.TypeName + "s");
            await PublishGenericEvent(command.EntityData, command);

            // Success is set without inspecting what Save did.
            return new CommandResponse { Success = true };
        }

        /// <summary>
        /// A language the caller supplied, such as "fr-FR", is kept; only a null or empty value
        /// becomes "en-US". Default values are injected before row-level security.
        /// </summary>
        public void InjectDefaultValues(EntityBase model)
        {
            if (string.IsNullOrEmpty(model.Language))
            {
                model.Language = DefaultLanguage;
            }

            this.DefaultValueInjection.Inject(model);
            this.RowLevelSecurityInjection.Inject(model);
        }

        private Task PublishGenericEvent(EntityBase model, GenericInsertCommand command)
        {
            var genericEvent = new GenericEvent()
            {
                EventType = command.TypeName + ".Created",
                EventTriggeredByJsonPayload = JsonConvert.SerializeObject(command),
                JsonPayload = JsonConvert.SerializeObject(model)
            };

            return ZalvalorBus.PublishUsingMedia(genericEvent);
        }
    }
}
