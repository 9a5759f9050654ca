/*
 * Synchronous form of the command pipeline: the command is mapped to an entity and validated
 * against the specification. The entity is passed to the domain service's Process only if it is
 * valid.
 */
using FluentValidation.Results;
using Dalsalix.AppSuite.DataDefination.Core;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class GenericCommandHandler<C, E> : BaseHandler<C, E> where C : ICommand<E> where E : IEntity
    {
        private readonly ISpecification<E> specification;
        private readonly IDomainService<E> domainService;
        private readonly IEntityMapper<E, C> entityMapper;

        /// <summary>
        /// Copies the factory's three parts at construction, so CreateFactory must have run before
        /// this.
        /// </summary>
        public GenericCommandHandler(Factory<C, E> factory)
        {
            specification = factory.Specification;
            domainService = factory.DomainService;
            entityMapper = factory.EntityMapper;
        }

        public override ValidationResult Handle(C command)
        {
            var entity = entityMapper.Map(command);
            var validationResult = specification.IsSatisfiedBy(entity);
            if (validationResult.IsValid)
            {
                domainService.Process(entity);
            }
            // Returned whether or not Process ran, so a caller reads the errors from it.
            return validationResult;
        }
    }
}
