using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;

namespace TimeLinkLauncher.Core;

/// <summary>
/// Why a download failed, in words: the bare .NET message ("Name or service not known") means nothing
/// to whoever has to decide what to do about it.
/// </summary>
public static class NetFailure {

	/// <summary>A request that did not go through, for the activity log, naming any local proxy.</summary>
	public static string Why(HttpRequestException e, string host, Uri? proxy = null) {
		// The proxy case must come first: with a proxy set, a name or connection failure describes
		// the proxy, not the host. The when-guard covers both patterns of the or.
		string why = e.HttpRequestError switch {
			HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError when proxy != null =>
				Tr.F("This PC is set to go through the proxy {1}, which did not answer, so {0} was not reached. Check the proxy settings, or turn the proxy off.", host, proxy.Authority),
			HttpRequestError.NameResolutionError => NoAddress(host),
			HttpRequestError.ConnectionError => Connection(Find<SocketException>(e)?.SocketErrorCode, host),
			HttpRequestError.SecureConnectionError => NotSecure(host),
			HttpRequestError.ProxyTunnelError =>
				Tr.F("The proxy this PC uses did not connect to {0}. Check the proxy settings.", host),
			HttpRequestError.InvalidResponse or HttpRequestError.ResponseEnded =>
				Tr.F("{0}'s answer was cut off or could not be read. A proxy, filter or antivirus may be in the way, or the server is having trouble: try again in a few minutes.", host),
			_ =>
				e.StatusCode is { } status ? Status((int) status, host)
				: Find<AuthenticationException>(e) != null ? NotSecure(host)
				: Find<SocketException>(e) is { } sock ? Connection(sock.SocketErrorCode, host)
				: NoConnection(host),
		};
		// Every reason, including the fallback, gets the innermost exception's message appended.
		return WithDetail(why, e);
	}

	/// <summary>A request that did not get an answer in time, in the same words.</summary>
	public static string TimedOut(string host) =>
		Tr.F("{0} did not answer in time. The server may be down or busy, or the network slow or blocking it: try again in a few minutes.", host);

	/// <summary>An answer that is not an answer: 4xx is about this request, 5xx is about the server.</summary>
	public static string Status(int status, string host) {
		// Named codes read "HTTP 404 (NotFound)"; codes outside the enum keep only the number.
		string code = Enum.IsDefined((HttpStatusCode) status) ? $"HTTP {status} ({(HttpStatusCode) status})" : $"HTTP {status}";
		if (status == 403) return Tr.F("{0} refused the request ({1}). It may block the VPN, proxy or network filter this PC goes through: try without it.", host, code);
		if (status == 429) return Tr.F("{0} has had too many requests from this network ({1}). Try again in a few minutes.", host, code);
		// Other 4xx codes fall through to the plain "answered" wording below.
		if (status >= 500) return Tr.F("{0} is having trouble ({1}). Try again in a few minutes.", host, code);
		return Tr.F("{0} answered {1}.", host, code);
	}

	/// <summary>
	/// A null error code, as when no SocketException was found, goes to the generic wording.
	/// </summary>
	static string Connection(SocketError? error, string host) => error switch {
		SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData => NoAddress(host),
		SocketError.ConnectionRefused => Tr.F("{0} refused the connection: the server may be down, or a firewall is blocking it. Try again in a few minutes.", host),
		SocketError.TimedOut => Tr.F("{0} did not answer in time. The server may be down or busy, or the network slow or blocking it: try again in a few minutes.", host),
		SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.HostUnreachable => Tr.F("This PC has no route to {0}. Check that it is online.", host),
		SocketError.ConnectionReset or SocketError.ConnectionAborted => Tr.F("The connection to {0} was cut. A firewall, antivirus or VPN may be blocking the site.", host),
		_ => NoConnection(host),
	};

	static string NoAddress(string host) =>
		Tr.F("This PC could not look up {0}'s address. Check that it is online, and that no VPN, filter or DNS setting blocks the site.", host);

	static string NotSecure(string host) =>
		Tr.F("The secure connection to {0} failed. Check that this PC's date and time are right; an antivirus or a network that inspects HTTPS can also cause this.", host);

	static string NoConnection(string host) =>
		Tr.F("Could not connect to {0}. Check that this PC is online, and that no firewall, VPN or antivirus blocks the site.", host);

	/// <summary>The innermost message, when it adds something the words above did not already say.</summary>
	static string WithDetail(string why, Exception e) {
		Exception inner = e;
		while (inner.InnerException != null) inner = inner.InnerException;
		// A trailing period is dropped because the detail is wrapped in parentheses; a blank
		// message adds nothing.
		string detail = inner.Message.Trim().TrimEnd('.');
		return detail.Length == 0 ? why : why + " (" + detail + ")";
	}

	static T? Find<T>(Exception e) where T : Exception {
		// Walks the whole inner chain from the outer exception itself, so the first match from the
		// outside wins.
		for (Exception? cur = e; cur != null; cur = cur.InnerException)
			if (cur is T hit) return hit;
		return null;
	}
}
