/*
 * Creates the HTTP client and enforces origin rules for block transfers. The client follows no
 * redirects, does no decompression and has a 15-second connect timeout but no overall timeout, so
 * long bodies are bounded only by tokens. Origin accepts absolute https URIs without user info,
 * query or fragment, or loopback http when local is true. CheckResponse rejects a response whose
 * final URI differs in scheme, host or port.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using TallaLor.Engine.Core.Protocol;
namespace TallaLor.Engine.Installation;

public static class HttpTransport
{
	public static HttpClient Create()
	{
		var client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None, ConnectTimeout = TimeSpan.FromSeconds(15) });
		client.Timeout = Timeout.InfiniteTimeSpan; return client;
	}
	internal static Uri Origin(Uri uri, bool local) { if (!uri.IsAbsoluteUri || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || (uri.Scheme != "https" && (!local || uri.Scheme != "http" || !uri.IsLoopback))) throw new InstallerEngineException(ErrorCode.InvalidManifestAddress); return uri; }
	internal static void CheckResponse(HttpResponseMessage response, Uri expected)
	{
		Uri? final = response.RequestMessage?.RequestUri;
		// Paths are not compared, only scheme, host and port.
		if (final != null && (final.Scheme != expected.Scheme || final.Host != expected.Host || final.Port != expected.Port)) throw new InstallerEngineException(ErrorCode.ProtocolViolation);
	}
}
