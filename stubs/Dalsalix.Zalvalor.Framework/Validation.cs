// Stand-in for the maker's validation contracts (no published build exists): the validator
// interface the handlers call, its result type, and the conversion from FluentValidation's result.
using System.Collections.Generic;
using System.Linq;
using Dalsalix.Zalvalor.Validator.Contract;

namespace Dalsalix.Zalvalor.Validator.Contract
{
    public interface IZalvalorValidator<T>
    {
        ZalvalorValidationResult PerformValidation(T model);
    }

    public class ZalvalorValidationFailure
    {
        public string ErrorMessage { get; set; }
        public string PropertyName { get; set; }
        public string ErrorCode { get; set; }
        public string AttemptedValue { get; set; }
    }

    public class ZalvalorValidationResult
    {
        public ZalvalorValidationResult()
        {
            Errors = new List<ZalvalorValidationFailure>();
        }

        public ZalvalorValidationResult(List<ZalvalorValidationFailure> errors)
        {
            Errors = errors;
        }

        public List<ZalvalorValidationFailure> Errors { get; set; }

        public bool IsValid => !Errors.Any();

        public void AddError(string errorMessage, string propertyName, string errorCode, string attemptedValue)
        {
            Errors.Add(new ZalvalorValidationFailure { ErrorMessage = errorMessage, PropertyName = propertyName, ErrorCode = errorCode, AttemptedValue = attemptedValue });
        }
    }
}

namespace Dalsalix.Zalvalor.Validator.Utility
{
    public static class ValidationResultExtensions
    {
        public static ZalvalorValidationResult ToZalvalorValidationResult(this FluentValidation.Results.ValidationResult result)
        {
            return new ZalvalorValidationResult(result.Errors.Select(e => new ZalvalorValidationFailure
            {
                ErrorMessage = e.ErrorMessage,
                PropertyName = e.PropertyName,
                ErrorCode = e.ErrorCode,
                AttemptedValue = e.AttemptedValue?.ToString()
            }).ToList());
        }
    }
}
