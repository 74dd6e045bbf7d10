namespace DalraDex.Rag.Media;

/// <summary>
/// A pending request that a model be installed — recorded when a tool tells the
/// user what it needs. Observation only: nothing here starts a download — the
/// Models panel does, with the user.
/// </summary>
public sealed record MediaInstallRequest(string Tool, DateTimeOffset RequestedAt);

/// <summary>
/// The app's in-memory record of the most recent install request. Volatile rather
/// than lock-guarded: one writer (the last tool that asked), readers only look.
/// </summary>
public sealed class MediaInstallRequests
{
	private readonly TimeProvider _clock;
	private MediaInstallRequest? _pending;

	/// <summary>
	/// Without a clock, system time is used.
	/// </summary>
	public MediaInstallRequests(TimeProvider? clock = null)
		=> _clock = clock ?? TimeProvider.System;

	/// <summary>The current request, or <see langword="null"/> when there is none
	/// or the user installed what was asked for.</summary>
	public MediaInstallRequest? Pending => Volatile.Read(ref _pending);

	/// <summary>Records that <paramref name="tool"/> asked for a model — replacing
	/// any earlier request, since the user can only act on one at a time.</summary>
	public void Record(string tool)
	{
		// A blank tool name throws before anything is written, so the earlier request stays
		// pending.
		ArgumentException.ThrowIfNullOrWhiteSpace(tool);
		// Publishing a fully built record through one volatile reference write means readers see
		// either the old request or the new one, never a partly set one.
		Volatile.Write(ref _pending, new MediaInstallRequest(tool, _clock.GetUtcNow()));
	}

	/// <summary>Forgets the request — the Models panel calls this after the
	/// matching download runs to completion.</summary>
	public void Clear() => Volatile.Write(ref _pending, null);
}
