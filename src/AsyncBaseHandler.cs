/*
 * Contract for asynchronous command handlers: HandleAsync takes a command about entity type E and
 * returns its validation result.
 */
using System.Threading.Tasks;
using FluentValidation.Results;
using Dalsalix.AppSuite.DataDefination.Core;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public abstract class AsyncBaseHandler<C, E> where C : ICommand<E> where E : IEntity
    {
        public abstract Task<ValidationResult> HandleAsync(C command);
    }
}
