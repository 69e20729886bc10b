using System;

namespace CalneTo.App.Plans;

/// <summary>
/// The ways out of the plans sheet: closing it, setting a lock, and getting in touch.
/// </summary>
internal sealed record PlansDoors(Action Close, Action SetLock, Action Contact);
