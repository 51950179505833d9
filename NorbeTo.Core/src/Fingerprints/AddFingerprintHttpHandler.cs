/*
 * Adds the client fingerprint to each outgoing request in a custom header, then passes the request
 * on. The header is left off when the fingerprint is null or empty.
 */
namespace NorbeTo.Core.Fingerprints;

public class AddFingerprintHttpHandler : DelegatingHandler
{
    private readonly IClientFingerprintService _clientFingerprintService;
    private static readonly string HeaderName = "X-Appfpt";
    public AddFingerprintHttpHandler(IClientFingerprintService clientFingerprintService)
    {
        _clientFingerprintService = clientFingerprintService  ?? throw new ArgumentNullException(nameof(clientFingerprintService));
    }
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The fingerprint is fetched again on every request; the handler does not cache it.
        var fingerprint = _clientFingerprintService.GetFingerprint();
        if (!string.IsNullOrEmpty(fingerprint))
        {
            request.Headers.Add(HeaderName, fingerprint);
        }
        return await base.SendAsync(request, cancellationToken);
    }
}
