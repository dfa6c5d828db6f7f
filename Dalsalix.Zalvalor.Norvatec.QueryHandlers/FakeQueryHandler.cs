/*
 * Answers any GenericQuery with a fixed response and never reads the query. Validation always
 * succeeds with an empty result. Handle returns two sample restaurant records with new Guids on
 * each call; the first has two phone entries and two menus, and the second has only a name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Bus.Contracts.Query;
using Dalsalix.Zalvalor.Bus.ServiceBus.Query;
using Dalsalix.Zalvalor.Norvatec.Models;
using Dalsalix.Zalvalor.Norvatec.Queries;
using Dalsalix.Zalvalor.Validator.Contract;

namespace Dalsalix.Zalvalor.Norvatec.QueryHandlers
{
    public class FakeQueryHandler : ZalvalorQueryHandlerAsync<object, GenericQuery>
    {
        #region Overrides of ZalvalorQueryHandlerAsync<object,GenericQuery>

        public override Task<ZalvalorValidationResult> Validate(GenericQuery query)
        {
            return Task.FromResult(new ZalvalorValidationResult());
        }

        public override Task<QueryResponse<object>> Handle(GenericQuery query)
        {
            // The response sets Success to true while also filling an error message and one
            // validation failure, so callers get both success and error fields populated;
            // TotalCount is fixed at 2 to match the list.
            return Task.FromResult(new QueryResponse<object>()
            {
                Data = new List<Restaurant>()
                {
                    new Restaurant() {Id = Guid.NewGuid(), Name = "22Corner", Phones = new Dictionary<string, string>()
                    {
                        {"home", "5550100"},
                        {"work", "05550000000"},
                    }, Menus = new List<Menu>()
                    {
                        new Menu() {Name = "Breakfast", Id = Guid.NewGuid()},
                        new Menu() {Name = "Lunch", Id = Guid.NewGuid()}
                    }},
                    new Restaurant() {Id = Guid.NewGuid(), Name = "22Harbor"},
                },
                Success = true,
                TotalCount = 2,
                ErrorMessage = "Something Happened",
                ValidationResult = new ZalvalorValidationResult(new List<ZalvalorValidationFailure>()
                {
                    new ZalvalorValidationFailure()
                    {
                        ErrorCode = "502",
                        ErrorMessage = "Yahoo Validation"
                    }
                }),
            });
        }
        #endregion
    }
}
