namespace DesktopHost.Diagnostics;

/// <summary>
/// The thread pool did not start anything it had been given for at least
/// <see cref="ThreadPoolStallMonitorOptions.Threshold"/>. Continuations on the pool
/// called at this moment are queued but cannot run, so a UI task awaiting one of
/// them cannot resume either.
/// </summary>
/// <param name="Waited">How long the probe had waited when this was observed.</param>
/// <param name="Pool">The pool at that moment.</param>
public sealed record ThreadPoolStallStarted(TimeSpan Waited, ThreadPoolSnapshot Pool);

/// <summary>
/// The thread pool started work again.
/// </summary>
/// <param name="Duration">How long the stall lasted, measured from when the probe was
/// queued to when it started rather than from when the stall was reported.</param>
/// <param name="Peak">The worst reading taken while following it.</param>
public sealed record ThreadPoolStall(TimeSpan Duration, ThreadPoolSnapshot Peak);
