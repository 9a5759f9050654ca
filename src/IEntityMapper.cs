/*
 * Builds an entity of type E from a command that targets E.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    using Dalsalix.AppSuite.DataDefination.Core;

    public interface IEntityMapper<E, C> where E : IEntity where C : ICommand<E>
    {
        E Map(C command);
    }
}
