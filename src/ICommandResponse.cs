/*
 * Outcome of a submitted command: plain error messages, field-level FluentValidation results and
 * the HTTP status code to send back.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    using System.Collections.Generic;
    using FluentValidation.Results;

    public interface ICommandResponse
    {
        /// <summary>
        /// An IEnumerable list of error messages.
        /// </summary>
        IEnumerable<string> ErrorMessages { get; }

        /// <summary>
        /// Validation result instance containing field based validation messages.
        /// </summary>
        ValidationResult Errors { get; set; }

        /// <summary>
        /// Conatins the http status code to return with http response.
        /// </summary>
        int StatusCode { get; }

        /// <summary>
        /// Adds one error message tied to a property name, the field-level form of error that
        /// Errors holds.
        /// </summary>
        void SetError(string propertyName, string errorMessage);
    }
}
