/*
 * Validates an AggregateQuery: the entity name and group must be set, and paging must stay in
 * range. PerformValidation maps the FluentValidation result to ZalvalorValidationResult.
 */
using FluentValidation;
using Dalsalix.Zalvalor.Validator.Contract;
using Dalsalix.Zalvalor.Validator.Utility;

namespace Validators.Queries
{
    public class AggregateQueryValidator : AbstractValidator<Dalsalix.Zalvalor.Norvatec.Queries.AggregateQuery>, IZalvalorValidator<Dalsalix.Zalvalor.Norvatec.Queries.AggregateQuery>
    {
        public AggregateQueryValidator()
        {
            RuleFor(p => p.EntityName)
                .NotEmpty();

            RuleFor(p => p.Group)
                .NotEmpty();

            RuleFor(p => p.PageNumber)
                .NotEmpty()
                .GreaterThan(0);

            // NotEmpty rejects a PageSize of 0, and the second rule rejects anything above 1000,
            // so 1000 itself is allowed.
            RuleFor(p => p.PageSize)
                .NotEmpty()
                .LessThanOrEqualTo(1000);
        }

        public ZalvalorValidationResult PerformValidation(Dalsalix.Zalvalor.Norvatec.Queries.AggregateQuery query)
        {
            return Validate(query).ToZalvalorValidationResult();
        }
    }
}
