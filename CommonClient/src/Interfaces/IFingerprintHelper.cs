/*
 * Contract for a helper whose Get returns a fingerprint string.
 */
namespace Common.Client.Interfaces
{
    public interface IFingerprintHelper
    {
        string Get();
    }
}
