// Stand-in for the publisher's release host (a GitHub release): an HttpMessageHandler that serves the bytes and redirects published on it, and 404 for anything else.
namespace PirateKingdoms.Launcher;
using System.Net;

public sealed class ReleaseHost : HttpMessageHandler
{
    readonly Dictionary<string, byte[]> files = new(); readonly Dictionary<string, string> redirects = new();
    public void Publish(string url, byte[] bytes) => files[url] = bytes;
    public void Redirect(string url, string location) => redirects[url] = location;
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        token.ThrowIfCancellationRequested(); var url = request.RequestUri!.AbsoluteUri; var response = new HttpResponseMessage(HttpStatusCode.NotFound);
        if (request.Method != HttpMethod.Get) return Task.FromResult(response);
        if (files.TryGetValue(url, out var bytes)) { response.StatusCode = HttpStatusCode.OK; response.Content = new ByteArrayContent(bytes); }
        else if (redirects.TryGetValue(url, out var location)) { response.StatusCode = HttpStatusCode.Found; response.Headers.Location = new Uri(location); }
        return Task.FromResult(response);
    }
}
