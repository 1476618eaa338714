// Stand-in for .NET's SocketsHttpHandler, which net48 lacks: the members the program sets, handing
// the transport to WebRequestHandler (HttpWebRequest) and answering a Digest challenge itself with
// the credential that the program's CredentialCache holds for the address. The Authorization header
// it sent stays on the request, where the program looks for it.
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace System.Net.Http;

public sealed class SocketsHttpHandler : DelegatingHandler
{
    private readonly WebRequestHandler transport;
    private int nonceCount;

    /// <summary>
    /// Mono's HttpWebRequest holds a pool thread while it waits for a task of its own on another
    /// (ServicePointScheduler), so a scan's parallel requests would starve a pool of one thread
    /// per core until each request timed out: the pool starts with room for them.
    /// </summary>
    static SocketsHttpHandler()
    {
        ThreadPool.GetMinThreads(out int workers, out int completion);
        ThreadPool.SetMinThreads(Math.Max(workers, 64), completion);
    }

    public SocketsHttpHandler() : this(new WebRequestHandler()) { }

    private SocketsHttpHandler(WebRequestHandler transport) : base(transport)
    {
        this.transport = transport;
        transport.AllowAutoRedirect = true;
        transport.UseDefaultCredentials = false;
    }

    public bool AllowAutoRedirect { get => transport.AllowAutoRedirect; set => transport.AllowAutoRedirect = value; }
    public bool UseProxy { get => transport.UseProxy; set => transport.UseProxy = value; }
    public bool UseCookies { get => transport.UseCookies; set => transport.UseCookies = value; }
    public bool PreAuthenticate { get; set; }
    public ICredentials? Credentials { get; set; }
    public TimeSpan PooledConnectionLifetime { get; set; } = Timeout.InfiniteTimeSpan;

    public TimeSpan ConnectTimeout { get; set; } = Timeout.InfiniteTimeSpan;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (PooledConnectionLifetime == TimeSpan.Zero) request.Headers.ConnectionClose = true;
        HttpResponseMessage response = await SendOnceAsync(request, cancellationToken);
        if (response.StatusCode != HttpStatusCode.Unauthorized ||
            Credentials?.GetCredential(request.RequestUri, "Digest") is not { } credential ||
            response.Headers.WwwAuthenticate.FirstOrDefault(h => h.Scheme.Equals("Digest", StringComparison.OrdinalIgnoreCase)) is not { } challenge)
            return response;
        response.Dispose();
        request.Headers.Authorization = new AuthenticationHeaderValue("Digest", Answer(request, challenge.Parameter ?? "", credential));
        return await SendOnceAsync(request, cancellationToken);
    }

    private async Task<HttpResponseMessage> SendOnceAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (ConnectTimeout != Timeout.InfiniteTimeSpan) await ConnectAsync(request.RequestUri!, cancellationToken);
        Task<HttpResponseMessage> send = base.SendAsync(request, cancellationToken);
        await WithinAsync(send, cancellationToken);
        return send.Result;
    }

    /// <summary>Mono leaves a connect pending for good once its socket is closed, so the token also ends the wait.</summary>
    private static async Task WithinAsync(Task work, CancellationToken cancellationToken)
    {
        if (await Task.WhenAny(work, Task.Delay(Timeout.Infinite, cancellationToken)) != work)
            throw new OperationCanceledException(cancellationToken);
        await work;
    }

    /// <summary>
    /// HttpWebRequest has no connect timeout of its own, so the address is first reached once within
    /// ConnectTimeout; a host that does not take the connection in time fails as SocketsHttpHandler does.
    /// </summary>
    private async Task ConnectAsync(Uri uri, CancellationToken cancellationToken)
    {
        using var client = new System.Net.Sockets.TcpClient();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        deadline.CancelAfter(ConnectTimeout);
        using (deadline.Token.Register(client.Close))
        {
            try { await WithinAsync(client.ConnectAsync(uri.Host, uri.Port), deadline.Token); }
            catch (Exception error) when (deadline.IsCancellationRequested)
            {
                cancellationToken.ThrowIfCancellationRequested();
                throw new HttpRequestException($"Connection to {uri.Host}:{uri.Port} timed out.", error);
            }
            catch (System.Net.Sockets.SocketException error)
            {
                throw new HttpRequestException(error.Message, error);
            }
        }
    }

    /// <summary>RFC 7616 with MD5, and qop=auth where the server offers it.</summary>
    private string Answer(HttpRequestMessage request, string challenge, NetworkCredential credential)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(challenge, "(\\w+)=(?:\"([^\"]*)\"|([^,\\s]*))"))
            fields[m.Groups[1].Value] = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
        string realm = fields.TryGetValue("realm", out var r) ? r : "", nonce = fields.TryGetValue("nonce", out var n) ? n : "";
        string uri = request.RequestUri!.PathAndQuery;
        string ha1 = Md5($"{credential.UserName}:{realm}:{credential.Password}");
        string ha2 = Md5($"{request.Method.Method}:{uri}");
        var answer = new StringBuilder($"username=\"{credential.UserName}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{uri}\", algorithm=MD5");
        if (fields.TryGetValue("qop", out var qop) && qop.Split(',').Any(q => q.Trim() == "auth"))
        {
            string nc = Interlocked.Increment(ref nonceCount).ToString("x8");
            string cnonce = Guid.NewGuid().ToString("N");
            answer.Append($", qop=auth, nc={nc}, cnonce=\"{cnonce}\", response=\"{Md5($"{ha1}:{nonce}:{nc}:{cnonce}:auth:{ha2}")}\"");
        }
        else answer.Append($", response=\"{Md5($"{ha1}:{nonce}:{ha2}")}\"");
        if (fields.TryGetValue("opaque", out var opaque)) answer.Append($", opaque=\"{opaque}\"");
        return answer.ToString();
    }

    private static string Md5(string text)
    {
        using var md5 = MD5.Create();
        return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
    }
}
