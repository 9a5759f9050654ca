/*
 * A business rule that checks an entity and returns FluentValidation results.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    using FluentValidation.Results;
    using Dalsalix.AppSuite.DataDefination.Core;

    public interface ISpecification<E> where E : IEntity
    {
        ValidationResult IsSatisfiedBy(E entity);
    }
}
