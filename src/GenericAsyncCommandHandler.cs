/*
 * Runs a command asynchronously by mapping it to an entity and checking that entity against the
 * specification. The entity goes to the domain service only when the check passes.
 */
using System.Threading.Tasks;
using FluentValidation.Results;
using Dalsalix.AppSuite.DataDefination.Core;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class GenericAsyncCommandHandler<C, E> : AsyncBaseHandler<C, E> where C : ICommand<E> where E : IEntity
    {
        private readonly ISpecification<E> specification;
        private readonly IAsyncDomainService<E> domainService;
        private readonly IEntityMapper<E, C> entityMapper;

        /// <summary>
        /// Takes the factory's current values once; CreateFactory calls made later do not reach
        /// this handler.
        /// </summary>
        public GenericAsyncCommandHandler(AsyncFactory<C, E> factory)
        {
            specification = factory.Specification;
            domainService = factory.DomainService;
            entityMapper = factory.EntityMapper;
        }

        public override async Task<ValidationResult> HandleAsync(C command)
        {
            var entity = entityMapper.Map(command);
            var validationResult = specification.IsSatisfiedBy(entity);
            if (validationResult.IsValid)
            {
                // Skipped for an invalid entity, so nothing is processed when validation fails.
                await domainService.ProcessAsync(entity);
            }
            // The same result comes back whether or not processing ran.
            return validationResult;
        }
    }
}
