/*
 * Fetches and validates the remote update manifest, then downloads and hash-checks the installer
 * it names. Check reads a size-capped latest.json and Parse turns it into an UpdateRelease.
 * Download streams that release's installer to a uniquely named temp file and returns the path
 * only after the size and SHA-256 checks pass. The shared HttpClient does not follow redirects, so
 * a 3xx response fails EnsureSuccessStatusCode instead of being followed. Each operation adds its
 * own timeout to the caller's cancellation token.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace Puerto;

/// <summary>
/// Verifies and downloads updates from the HTTPS update feed.
/// </summary>
internal static class UpdateFeed
{
	internal static readonly Uri Root = new("https://updates.example/usbext/");
	private const int ManifestLimit = 16 * 1024;
	private const long InstallerLimit = 150L * 1024 * 1024;
	private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false });

	/// <summary>
	/// Example: 1.4.0 becomes "01.04.00", while 0.9.2 stays "0.9.2".
	/// </summary>
	internal static string DisplayVersion(Version version) =>
		version.Major > 0 ? FormattableString.Invariant($"{version.Major:D2}.{version.Minor:D2}.{version.Build:D2}") : version.ToString(3);

	/// <summary>
	/// Consulta de forma cancelable el manifiesto remoto de actualizaciones.
	/// </summary>
	/// <param name="client">Cliente HTTP opcional para reutilización o pruebas.</param>
	internal static async Task<UpdateRelease> Check(CancellationToken cancellation, HttpClient? client = null)
	{
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
		timeout.CancelAfter(TimeSpan.FromSeconds(12));
		using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(Root, "latest.json"));
		request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
		using var response = await (client ?? Client)
			.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
			.ConfigureAwait(false);
		response.EnsureSuccessStatusCode();
		await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
		// Asking for one byte more than the limit detects oversized manifests without reading them
		// fully. A 20,000-byte body stops after 16,385 bytes and is rejected, while exactly 16,384
		// bytes is accepted.
		var buffer = new byte[ManifestLimit + 1];
		var count = await stream.ReadAtLeastAsync(buffer, buffer.Length, false, timeout.Token).ConfigureAwait(false);
		if (count > ManifestLimit)
			throw new InvalidDataException("El manifiesto de actualizaciones supera el tamaño permitido.");
		return Parse(buffer.AsMemory(0, count));
	}

	/// <summary>
	/// Valida y normaliza el manifiesto de actualización antes de usar sus datos.
	/// </summary>
	internal static UpdateRelease Parse(ReadOnlyMemory<byte> json)
	{
		using var document = JsonDocument.Parse(json);
		var data = document.RootElement;
		if (data.ValueKind != JsonValueKind.Object
			|| !Version.TryParse(ReadString(data, "version"), out var version)
			|| version.Build < 0 || version.Revision >= 0
			|| !Uri.TryCreate(ReadString(data, "installer"), UriKind.Absolute, out var installer)
			|| (installer.AbsoluteUri != InstallerUri(version.ToString(3)).AbsoluteUri
				&& installer.AbsoluteUri != InstallerUri(DisplayVersion(version)).AbsoluteUri)
			|| ReadString(data, "sha256") is not { Length: 64 } sha256
			|| !sha256.All(Uri.IsHexDigit))
		{
			throw new InvalidDataException("El manifiesto de actualizaciones no es válido.");
		}

		return new UpdateRelease(version, installer, sha256);
	}

	/// <summary>
	/// Returns null for a missing or non-string property; both TryParse calls above reject null.
	/// </summary>
	private static string? ReadString(JsonElement data, string name) =>
		data.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
			? value.GetString()
			: null;

	private static Uri InstallerUri(string version) => new(Root, $"USB-Extraccion-segura-Setup-{version}-x64.exe");

	/// <summary>
	/// Descarga el instalador, informa del progreso y bloquea la integridad antes de exponerlo.
	/// </summary>
	/// <param name="client">Cliente HTTP opcional para reutilización o pruebas.</param>
	internal static async Task<string> Download(
		UpdateRelease release, IProgress<int?> progress, CancellationToken cancellation, HttpClient? client = null)
	{
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
		timeout.CancelAfter(TimeSpan.FromMinutes(10));
		var token = timeout.Token;
		using var response = await (client ?? Client)
			.GetAsync(release.Installer, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
		response.EnsureSuccessStatusCode();
		var length = response.Content.Headers.ContentLength;
		// A missing Content-Length matches neither pattern, so the download still proceeds, but
		// with indeterminate progress.
		if (length is <= 0 or > InstallerLimit)
			throw new InvalidDataException("El tamaño del instalador no es válido.");

		var path = Path.Combine(Path.GetTempPath(), $"USB-Extraccion-segura-{release.Version}-{Guid.NewGuid():N}.exe");
		try
		{
			using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
			await using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
			// CreateNew fails if the file already exists, and FileShare.None keeps other processes
			// from opening it while it is written.
			await using var output = new FileStream(
				path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true);
			var buffer = new byte[64 * 1024];
			long total = 0;
			int? lastProgress = -1;
			int read;
			while ((read = await input.ReadAsync(buffer, token).ConfigureAwait(false)) != 0)
			{
				total += read;
				// The size cap is enforced on the bytes actually received, which also covers a
				// missing or understated Content-Length.
				if (total > InstallerLimit)
					throw new InvalidDataException("El instalador supera el tamaño permitido.");
				hash.AppendData(buffer.AsSpan(0, read));
				await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
				// Example: 12,345,678 of 50,000,000 bytes gives 24 through integer division;
				// Math.Min caps the value at 100 if the body exceeds the header.
				int? percent = length is > 0
					? (int)Math.Min(100, 100 * total / length.Value)
					: null;
				// lastProgress starts at -1, so the first chunk always reports, even when the
				// value is null. After that, only changes are reported.
				if (percent != lastProgress)
				{
					lastProgress = percent;
					progress.Report(percent);
				}
			}

			if (!Matches(hash.GetHashAndReset(), release))
				throw new InvalidDataException("El SHA-256 del instalador no coincide.");
			return path;
		}
		catch
		{
			// The output stream is disposed when the try block ends, before this runs, so the file
			// can be deleted. This also applies on cancellation and hash mismatch.
			Discard(path);
			throw;
		}
	}

	/// <summary>
	/// Verifica el SHA-256 del instalador, independientemente de mayúsculas o minúsculas.
	/// </summary>
	internal static bool Matches(byte[] hash, UpdateRelease release) =>
		Convert.ToHexString(hash).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Elimina un instalador temporal conservando silenciosa la limpieza tras fallos locales.
	/// </summary>
	internal static void Discard(string? path)
	{
		if (path is null) return;
		// Other exception types still propagate.
		try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
	}
}
