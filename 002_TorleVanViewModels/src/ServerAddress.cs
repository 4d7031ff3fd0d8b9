using System;
using System.Collections.Generic;
using System.Linq;

namespace TorleVan.ViewModels
{
	/// <summary>
	/// A server the user may connect to. Address entry is free-form text —
	/// <c>nas.example/Media</c> and <c>smb://nas.example/Media</c> are the same thing — but what
	/// comes out of it is always a URL with one of the <see cref="Schemes"/>: SMB, CIFS, AFP or NFS.
	///
	/// <para>The URL is what compares, never <c>Host</c> alone, which is not an identity: two
	/// shares on one server, or the same share over two protocols, are two different
	/// connections to the same DNS name.</para>
	/// </summary>
	public sealed class ServerAddress
	{
		ServerAddress(Uri uri) { Uri = uri; }

		/// <summary>The protocol URL.</summary>
		public Uri Uri { get; }

		/// <summary>
		/// What goes back in the address box for this one: the readable spelling when it parses
		/// back to the same address, the escaped URL otherwise.
		/// </summary>
		public string Text
		{
			get
			{
				// Text round-trips its own readable form through Parse; an unescaped space, '#' or
				// '?' would not parse back the same, so the escaped URL is shown instead.
				var reparsed = Parse(ToString());
				return reparsed != null && reparsed.Equals(this) ? ToString() : Uri.AbsoluteUri.TrimEnd('/');
			}
		}

		public override string ToString()
		{
			var credentials = Uri.UserInfo;
			return (Uri.Scheme + "://"
				+ (credentials.Length > 0 ? Uri.UnescapeDataString(credentials) + "@" : "")
				+ Uri.Host
				+ (Uri.IsDefaultPort || Uri.Port < 0 ? "" : $":{Uri.Port}")
				+ Uri.UnescapeDataString(Uri.AbsolutePath)).TrimEnd('/');
		}

		/// <summary>
		/// Accepts a UNC path, a URL with one of the <see cref="Schemes"/>, or a bare server name,
		/// which is taken as SMB.
		/// </summary>
		public static ServerAddress Parse(string text) => Make(text, bareServer: true);

		/// <summary>
		/// For the address bar: accepts a UNC path or a URL with one of the <see cref="Schemes"/>,
		/// but not a bare server name, which there could be a local path.
		/// </summary>
		public static ServerAddress FromAddressBar(string text) => Make(text, bareServer: false);

		/// <summary>
		/// The UNC path — <c>\\host\share\path</c> — for an SMB or CIFS address. Null for other
		/// protocols, when there is no share in the path, or when the URL carries credentials or
		/// a non-default port, which UNC cannot say.
		/// </summary>
		public string WindowsPath
		{
			get
			{
				// UNC has no syntax for a user name or a port, so such addresses get no Windows
				// path.
				if (Uri.Scheme is not ("smb" or "cifs") || Uri.UserInfo.Length > 0 || !(Uri.IsDefaultPort || Uri.Port < 0))
					return null;
				var components = Uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToList();
				return components.Count > 0 ? @"\\" + Uri.Host + @"\" + string.Join('\\', components) : null;
			}
		}

		static ServerAddress Make(string text, bool bareServer)
		{
			var value = text.Trim();
			// Control characters are refused before any URL parsing so they cannot reach the host
			// or path.
			if (value.Length == 0 || value.Any(char.IsControl)) return null;

			string candidate;
			if (value.StartsWith(@"\\", StringComparison.Ordinal))
				candidate = "smb://" + value[2..].Replace('\\', '/');
			else
			{
				var schemeEnd = value.IndexOf("://", StringComparison.Ordinal);
				if (schemeEnd > 0)
				{
					// A scheme outside Schemes is refused rather than passed on, so http or file
					// never becomes a server.
					if (!Schemes.Contains(value[..schemeEnd], StringComparer.OrdinalIgnoreCase)) return null;
					candidate = value;
				}
				else if (bareServer && !value.StartsWith('/') && !value.StartsWith('~') && !value.StartsWith('.'))
					candidate = "smb://" + value;
				else
					return null;
			}
			if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri)
				|| uri.Host.Length == 0 || Uri.CheckHostName(uri.Host) == UriHostNameType.Unknown
				|| uri.Query.Length > 0 || uri.Fragment.Length > 0
				|| candidate.Contains('#') || candidate.Contains('?')) return null;
			// A password typed in the address is dropped and only the user name is kept in the
			// URL.
			if (uri.UserInfo.Contains(':'))
				uri = new UriBuilder(uri) { Password = string.Empty }.Uri;
			return new ServerAddress(uri);
		}

		/// <summary>The URL schemes that are accepted.</summary>
		public static IReadOnlyList<string> Schemes { get; } = new[] { "smb", "cifs", "afp", "nfs" };

		/// <summary>
		/// Equality and hashing go by the whole URL, so the same host with another share or scheme
		/// differs.
		/// </summary>
		public override bool Equals(object obj) => obj is ServerAddress other && other.Uri.Equals(Uri);
		public override int GetHashCode() => Uri.GetHashCode();
	}
}
