/*
 * Returns this client's fingerprint as a string.
 */
namespace NorbeTo.Core.Fingerprints;

public interface IClientFingerprintService
{
    string GetFingerprint();
}
