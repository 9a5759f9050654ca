/*
 * Entry point for executing commands against entities, either synchronously or as a task; in both
 * forms the outcome, including validation failures, comes back as an ICommandResponse rather than
 * the entity.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    using System.Threading.Tasks;
    using Dalsalix.AppSuite.DataDefination.Core;

    public interface ICommandService
    {
        /// <summary>
        /// Executes a command.
        /// </summary>
        /// <param name="command">The command instance.</param>
        /// <typeparam name="E">The entity type.</typeparam>
        ICommandResponse Submit<E>(ICommand<E> command) where E : IEntity;

        /// <summary>
        /// Executes a command asynchronously. 
        /// </summary>
        Task<ICommandResponse> SubmitAsync<E>(ICommand<E> command) where E : IEntity;
    }
}
