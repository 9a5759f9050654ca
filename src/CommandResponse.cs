/*
 * Wraps a FluentValidation result. StatusCode is 200 while the result holds no failures, and 400
 * once SetError or a validator adds one. ErrorMessages lists only the message texts.
 */
using System.Collections.Generic;
using System.Linq;
using FluentValidation.Results;

namespace Dalsalix.Zalvalor.Infrastructure
{
    /// <summary>
    /// A command's outcome: its validation result, and 200 or 400 for the HTTP answer.
    /// </summary>
    public class CommandResponse : ICommandResponse
    {
        public CommandResponse() : this(new ValidationResult())
        {
        }

        public CommandResponse(ValidationResult errors)
        {
            Errors = errors;
        }

        public IEnumerable<string> ErrorMessages => Errors.Errors.Select(e => e.ErrorMessage);

        public ValidationResult Errors { get; set; }

        public int StatusCode => Errors.IsValid ? 200 : 400;

        public void SetError(string propertyName, string errorMessage)
        {
            // This adds to the same list that IsValid reads, so a single call turns StatusCode
            // from 200 to 400.
            Errors.Errors.Add(new ValidationFailure(propertyName, errorMessage));
        }
    }
}
