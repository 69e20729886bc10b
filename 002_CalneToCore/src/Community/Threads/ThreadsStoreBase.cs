/*
 * A base class that lets stores notify listeners through Changed. Subclasses call Say after they
 * change their state.
 */
using System;

namespace CalneTo.Core.Community.Threads;

public abstract class ThreadsStoreBase
{
    public event Action? Changed;

    protected void Say() => Changed?.Invoke();
}
