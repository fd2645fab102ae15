// Stand-in for Unity's UnityEngine.Events: listener lists invoked in order; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events;

public delegate void UnityAction();

public delegate void UnityAction<T0>(T0 arg0);

/// <summary>Common base, so Instantiate can give a clone fresh events of the same type.</summary>
public abstract class UnityEventBase
{
    private readonly List<Delegate> _listeners = new List<Delegate>();

    public void RemoveAllListeners()
    {
        _listeners.Clear();
    }

    private protected void Add(Delegate call)
    {
        _listeners.Add(call ?? throw new ArgumentNullException(nameof(call)));
    }

    /// <summary>Removes every registration of an equal delegate (same target and method).</summary>
    private protected void Remove(Delegate call)
    {
        _listeners.RemoveAll(d => d.Equals(call));
    }

    /// <summary>A copy, so listeners may add or remove listeners while the event runs.</summary>
    private protected Delegate[] Snapshot()
    {
        return _listeners.ToArray();
    }
}

public class UnityEvent : UnityEventBase
{
    public void AddListener(UnityAction call)
    {
        Add(call);
    }

    public void RemoveListener(UnityAction call)
    {
        Remove(call);
    }

    /// <summary>Calls the listeners in the order added; an exception stops the rest.</summary>
    public void Invoke()
    {
        foreach (Delegate d in Snapshot())
        {
            ((UnityAction)d)();
        }
    }
}

public class UnityEvent<T0> : UnityEventBase
{
    public void AddListener(UnityAction<T0> call)
    {
        Add(call);
    }

    public void RemoveListener(UnityAction<T0> call)
    {
        Remove(call);
    }

    /// <summary>Calls the listeners in the order added; an exception stops the rest.</summary>
    public void Invoke(T0 arg0)
    {
        foreach (Delegate d in Snapshot())
        {
            ((UnityAction<T0>)d)(arg0);
        }
    }
}
