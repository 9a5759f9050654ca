/*
 * Exposes a next long sequence number and a BlockAndSave step.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    public interface ISequenceNumberGenerator
    {
        long NextLongNumber { get; }

        void BlockAndSave();
    }
}
