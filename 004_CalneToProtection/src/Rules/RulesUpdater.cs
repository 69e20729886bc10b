/*
 * Fetches a manifest from the mirror and, when it announces a newer bundle, downloads, verifies
 * and installs that bundle. RunAsync rereads a small state file on every pass and calls
 * CheckOnceAsync once its saved next-check time has passed. CheckOnceAsync sends a conditional
 * request for the manifest, sorts the answer through RulesDownload.ReadManifest, and either
 * finishes at once or moves on to DownloadAsync. Every path ends in Done, which records the
 * outcome and saves the state with a next-check time built from the failure count, any Retry-After
 * and a random spread. Bundle and state are both written to a temporary file first and then moved
 * into place.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using CalneTo.Core.Rules;

namespace CalneTo.Protection.Rules;

/// <summary>Checks the mirror for newer signed rule bundles and hands the ones it accepts to the running rules store, keeping its schedule in a state file.</summary>
public sealed class RulesUpdater(
	HttpClient http,
	RulesStore rules,
	RulesFiles files,
	IReadOnlyList<byte[]>? keys = null,
	TimeProvider? time = null,
	Uri? manifestUrl = null)
{
	/// <summary>The longest single wait before the state file is read again.</summary>
	private static readonly TimeSpan LongestSleep = TimeSpan.FromHours(7);

	/// <summary>A bundle announced as larger than this is refused without being read.</summary>
	private const long MaxBundleBytes = 32L * 1024 * 1024;

	/// <summary>
	/// Each missing argument falls back to its default: the pinned keys, the system clock and the
	/// standard manifest address.
	/// </summary>
	private readonly IReadOnlyList<byte[]> _keys = keys ?? RuleKeys.Pinned;
	private readonly TimeProvider _time = time ?? TimeProvider.System;
	private readonly Uri _manifestUrl = manifestUrl ?? RulesDownload.ManifestUrl;

	/// <summary>What the last attempt concluded; "not checked yet" before any.</summary>
	public string? LastOutcome { get; private set; } = "not checked yet";

	/// <summary>The bundle saved on disk, or `null` when there is none, it cannot be read, or the keys do not vouch for it.</summary>
	public static RuleBundle? Saved(RulesFiles files, IReadOnlyList<byte[]>? keys = null)
	{
		// A missing, unreadable or access-denied file all yield null. Adopt gets null where
		// CheckOnceAsync passes the version in force.
		try
		{
			var file = files.Bundle;
			if (!File.Exists(file)) return null;

			return RulesDownload.Adopt(File.ReadAllBytes(file), keys ?? RuleKeys.Pinned, null);
		}
		catch (IOException) { return null; }
		catch (UnauthorizedAccessException) { return null; }
	}

	/// <summary>Checks whenever the saved next-check time has passed and otherwise waits, at most seven hours at a time, until stopped. The state is read again on every pass.</summary>
	public async Task RunAsync(CancellationToken stopping)
	{
		// The state is reread on every pass, so the time CheckOnceAsync saves decides the next
		// wait. For example, a check due in 10 hours is reached by sleeping 7 hours, rereading,
		// then sleeping 3 more. A cancel during the wait breaks the loop. A cancel during a check
		// ends it as a failed check, and the loop condition then stops.
		while (!stopping.IsCancellationRequested)
		{
			var state = LoadState();
			var now = _time.GetUtcNow();

			// With no saved NextCheck, as on first run or after an unreadable state file, a check
			// runs at once.
			if (state.NextCheck is { } next && next > now)
				try { await Task.Delay(next - now < LongestSleep ? next - now : LongestSleep, _time, stopping).ConfigureAwait(false); }
				catch (OperationCanceledException) { break; }
			else
				await CheckOnceAsync(stopping).ConfigureAwait(false);
		}
	}

	/// <summary>Asks the mirror once, whether it is time or not, and returns the rules version in force afterwards.</summary>
	public async Task<ulong> CheckOnceAsync(CancellationToken cancellation)
	{
		var state = LoadState();
		// The version is 0 when the store holds no bundle yet.
		var inForce = rules!.Current.Bundle?.RulesVersion ?? 0;
		var now = _time.GetUtcNow();

		// A value in [-1, 1), drawn once per check and handed to RulesDownload.Next with whichever
		// outcome follows.
		var spread = (Random.Shared.NextDouble() * 2) - 1;

		using var request = new HttpRequestMessage(HttpMethod.Get, _manifestUrl);
		request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

		// The validator is left out when the adopted version is newer than the one running.
		if (state.ETag is { } tag && !(state.Adopted && inForce < state.ETagVersion.GetValueOrDefault()))
			request.Headers.TryAddWithoutValidation("If-None-Match", tag);

		// An example of the validator rule above: if version 12 was adopted but 11 is in force,
		// the request goes out without a validator. If the last bundle was not adopted, the stored
		// tag is still sent.
		RulesDownload.ManifestOutcome outcome;

		// Transport errors, timeouts and cancellation all become a Retry with no server delay. Any
		// other exception leaves this method.
		try
		{
			using var response = await http!.SendAsync(request, cancellation).ConfigureAwait(false);
			var body = await response.Content.ReadAsByteArrayAsync(cancellation).ConfigureAwait(false);

			outcome = RulesDownload.ReadManifest(
				(int)response.StatusCode,
				response.Headers.ETag?.ToString(),
				response.Headers.RetryAfter?.Delta,
				body,
				_manifestUrl);
		}
		catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException)
		{
			outcome = new RulesDownload.ManifestOutcome.Retry(null);
		}

		switch (outcome)
		{
			// Only Unchanged and up-to-date answers reset the failure count. Retry passes on the
			// server's Retry-After, and Refused counts as a failure.
			case RulesDownload.ManifestOutcome.Unchanged: return Done(state with { Failures = 0 }, now, spread, null, "unchanged", inForce);

			case RulesDownload.ManifestOutcome.Retry retry: return Done(state with { Failures = state.Failures + 1 }, now, spread, retry.After, "manifest unreachable", inForce);
			case RulesDownload.ManifestOutcome.Refused refused: return Done(state with { Failures = state.Failures + 1 }, now, spread, null, "manifest refused: " + refused.Reason, inForce);

			// A Manifest whose manifest is null does not match this case and reaches the default
			// throw.
			case RulesDownload.ManifestOutcome.Manifest ({ } manifest, var etag):

				// When no download is wanted, the manifest's tag and version are stored as
				// adopted, so later checks send the validator.
				if (!RulesDownload.Wants(manifest, inForce)) return Done(state with { Failures = 0, ETag = etag, ETagVersion = manifest.Version, Adopted = true }, now, spread, null, "up to date", inForce);

				return await DownloadAsync(manifest, etag, state, now, spread, inForce, cancellation).ConfigureAwait(false);

			default: throw new InvalidOperationException();
		}
	}

	private async Task<ulong> DownloadAsync(RulesManifest manifest, string manifestETag, RulesDownloadState state, DateTimeOffset now, double spread, ulong inForce, CancellationToken cancellation)
	{
		byte[]? body = null;
		int? status = null;

		try
		{
			using var request = new HttpRequestMessage(HttpMethod.Get, manifest.Url);
			request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));

			// Only the headers are read first, so the announced length can be checked before any
			// body is buffered.
			using var response = await http!.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);

			// The status is kept even when it is not a success; RefuseBundle judges it together
			// with the body.
			status = (int)response.StatusCode;

			// Refused without being read when the announced length is over the limit.
			if (response.Content.Headers.ContentLength is { } length && length > MaxBundleBytes) return Done(state with { Failures = state.Failures + 1 }, now, spread, null, "bundle refused: too_big", inForce);

			body = await response.Content.ReadAsByteArrayAsync(cancellation).ConfigureAwait(false);
		}
		catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException)
		{
			return Done(state with { Failures = state.Failures + 1 }, now, spread, null, "bundle unreachable", inForce);
		}

		if (RulesDownload.RefuseBundle(manifest, status, body) is { } reason) return Done(state with { Failures = state.Failures + 1 }, now, spread, null, "bundle refused: " + reason, inForce);

		// On rejection, the manifest tag is still stored with Adopted false. The next request
		// therefore carries the validator, and an unchanged manifest does not pull the same
		// rejected bundle again.
		if (RulesDownload.Adopt(body, _keys, inForce) is not { } bundle) return Done(state with { Failures = state.Failures + 1, ETag = manifestETag, ETagVersion = manifest.Version, Adopted = false }, now, spread, null, "bundle refused: signature or version", inForce);

		// The file is written before the store is replaced. If the write throws, the running rules
		// stay as they were and no state is saved.
		WriteAtomically(files!.Bundle, body);

		rules!.ReplaceBundle(bundle);

		// ETagVersion stores the bundle's own version, not the version the manifest announced.
		return Done(state with { Failures = 0, ETag = manifestETag, ETagVersion = bundle.RulesVersion, Adopted = true }, now, spread, null, $"adopted {bundle.RulesVersion}", bundle.RulesVersion);
	}

	/// <summary>
	/// Every outcome ends here. The returned value is the version passed in, which is the new
	/// version only after an adoption.
	/// </summary>
	private ulong Done(RulesDownloadState state, DateTimeOffset now, double spread, TimeSpan? retryAfter, string outcome, ulong inForce)
	{
		LastOutcome = outcome;

		SaveState(state with { NextCheck = RulesDownload.Next(now, state.Failures, retryAfter, spread) });

		return inForce;
	}

	private RulesDownloadState LoadState()
	{
		// A missing or unreadable file gives a fresh state with no NextCheck, so the next pass
		// checks at once.
		try { return File.Exists(files!.State) ? RulesDownload.Deserialize(File.ReadAllBytes(files.State)) : new RulesDownloadState(); }
		catch (IOException) { return new RulesDownloadState(); }
	}

	private void SaveState(RulesDownloadState state)
	{
		// A failed save is ignored, and the next pass reads the older state.
		try { WriteAtomically(files!.State, RulesDownload.Serialize(state)); }
		catch (IOException) { }
	}

	private static void WriteAtomically(string path, byte[] data)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);

		// Written beside the target and moved over it, so a crash never leaves half a file in its place.
		var temporary = path + ".new";

		// A ".new" file left by a crash is simply overwritten on the next write.
		File.WriteAllBytes(temporary, data);
		File.Move(temporary, path, overwrite: true);
	}
}
