namespace Dalsalix.Zalvalor.Infrastructure
{
    using FluentValidation.Results;

    /// <summary>
    /// The members the legacy QueryService fills in when a query fails.
    /// </summary>
    public interface IQueryErrorResult
    {
        int StatusCode { get; set; }

        ValidationResult Errors { get; set; }
    }
}
