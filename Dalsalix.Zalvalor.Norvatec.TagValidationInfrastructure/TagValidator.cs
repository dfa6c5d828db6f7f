/*
 * Checks one tag string against a fixed sequence of rules and stops at the first one that fails. A
 * valid tag is non-empty, at most TagMaxLength characters long, and has no leading or trailing
 * space. It holds only ASCII letters, digits, spaces and hyphens, with single spaces between
 * words. BaseEntityValidator and UpdateWithFilterValidator apply it to every element of an
 * entity's Tags.
 */
using System.Linq;
using FluentValidation;
using Dalsalix.Zalvalor.ZalvalorConfig.Provider;

namespace Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure
{
    public class TagValidator : AbstractValidator<string>
    {
        public IZalvalorConfigProvider ZalvalorConfigProvider { get; set; }
        public int TagMaxLength;
        public TagValidator(IZalvalorConfigProvider zalvalorConfigProvider)
        {
            // The length message below is built from this value once, in the constructor, so
            // changing TagMaxLength later alters the check but not the message text.
            TagMaxLength = 32;

            RuleFor(x => x).Cascade(CascadeMode.StopOnFirstFailure).NotEmpty().WithMessage("Null or empty string can not be a valid tag")
                .NotNull().WithMessage("Tag should not be Null.")
                .Must(NotExceedMaxLength).WithMessage($"Tag Length should not be more than {TagMaxLength}.")
                .Must(NotStartWithSpace).WithMessage("Tag should not begin with space.")
                .Must(NotEndWithSpace).WithMessage("Tag should not end with space.")
                .Must(NotContainInvalidCaharacters).WithMessage("One ore more invalid character found in tag some of your tag names.Use only alphaneumaric English letters.")
                .Must(NotContainRedundantSpace).WithMessage("Redundant Space is no allowed for tag");
                
                
        }
        /// <summary>
        /// A tag with no doubled, leading or trailing spaces splits into one more part than it has
        /// spaces. For example, "ab cd" has 1 space and 2 parts and passes, while "ab  cd" has 2
        /// spaces and 2 parts and fails.
        /// </summary>
        private bool NotContainRedundantSpace(string tag)
        {
            var spaceCount = tag.Count(x => x.Equals(' '));
            var partCount = tag.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries).Count();
            return spaceCount + 1 == partCount;
        }

        private bool NotContainInvalidCaharacters(string tag)
        {
            foreach (var character in tag)
            {
                if (!((character >= 'a' && character <= 'z') || (character >= 'A' && character <= 'Z') || (character >= '0' && character <= '9')
                    || character ==' ' || character =='-'))
                {
                    return false;
                }
            }
            return true;

        }

        /// <summary>
        /// The index tag.Length - 1 stays in range because StopOnFirstFailure ends the chain at
        /// NotEmpty when the tag is empty.
        /// </summary>
        private bool NotEndWithSpace(string tag)
        {
            return tag[tag.Length - 1] != ' ';
        }

        private bool NotStartWithSpace(string tag)
        {
            return tag[0] != ' ';
        }

        private bool NotExceedMaxLength(string tag)
        {
            return tag.Length <= TagMaxLength;
        }
    }
}
