/*
 * HTTP handler double for update checks: it counts every request and answers 200 with the MSI
 * bytes when the path ends in .msi, and with the manifest text otherwise.
 */
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace OptiControl;

sealed class FakeUpdateServer : HttpMessageHandler
{
    public string Manifest = "";
    public byte[] Msi = [];
    public int Requests;
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        Requests++;
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) {
            Content = request.RequestUri!.AbsolutePath.EndsWith(".msi") ? new ByteArrayContent(Msi) : new StringContent(Manifest) });
    }
    public static (string privateKey, string publicKey) Keys() => License.NewKeyPair();
    /// <summary>
    /// The digest is uppercase hex because Convert.ToHexString emits uppercase letters.
    /// </summary>
    public static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
}
