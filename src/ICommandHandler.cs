/*
 * Handles one command type and returns a CommandResponse; it carries a site token that can be set
 * on it.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    using Dalsalix.AppSuite.Common;

    public interface ICommandHandler<TCommand> where TCommand : ICommand
    {
        ISiteToken SiteToken { get; set; }

        CommandResponse Handle(TCommand command);
    }
}
