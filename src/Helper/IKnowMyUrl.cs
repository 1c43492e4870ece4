/*
 * Contract for objects that can give their own URL as a string.
 */
namespace dramerio.Obiwan.Helper
{
    public interface IKnowMyUrl
    {
        string GetUrl();
    }
}
