// Stand-in for the maker's Dalsalix.AppSuite.DataDefination.Core library: the marker types the
// infrastructure's command pipeline is written against.
namespace Dalsalix.AppSuite.DataDefination.Core
{
    public interface IEntity
    {
    }

    public interface ICommand<E> where E : IEntity
    {
    }
}
