/*
 * Supplies the ISmsService to use for the current caller.
 */
namespace Dalsalix.Zalvalor.Infrastructure.SMSServices
{
    public interface ISmsServiceFactory
    {
        ISmsService GetService();
    }
}
