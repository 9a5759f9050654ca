/*
 * Hands out a temporary file path ending with the given extension.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    public interface IMemoryStorage
    {
        string GetInMemoryTemporaryFilePath(string fileExtension);
    }
}
