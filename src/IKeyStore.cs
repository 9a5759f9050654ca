/*
 * String key-value store whose entries may carry a lifespan; each write or removal reports success
 * as a bool.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    public interface IKeyStore
    {
        bool AddKey(string key, string value);

        bool AddKeyWithExprity(string key, string value, long keyLifeSpan);

        string GetValue(string key);

        bool KeyExists(string key);

        bool RemoveKey(string key);
    }
}
