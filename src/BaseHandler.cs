/*
 * Synchronous counterpart of AsyncBaseHandler: Handle takes a command about entity type E and
 * returns its validation result.
 */
using FluentValidation.Results;
using Dalsalix.AppSuite.DataDefination.Core;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public abstract class BaseHandler<C, E> where C : ICommand<E> where E : IEntity
    {
        public abstract ValidationResult Handle(C command);
    }
}
