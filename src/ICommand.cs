namespace Dalsalix.Zalvalor.Infrastructure
{
    /// <summary>
    /// A command for the legacy CommandBus.
    /// </summary>
    public interface ICommand
    {
    }
}
