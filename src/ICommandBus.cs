/*
 * Takes any command and gives back its CommandResponse with validation errors.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    public interface ICommandBus
    {
        CommandResponse Submit<TCommand>(TCommand command) where TCommand : ICommand;
    }
}
