// Stand-in for the game's BUpdate callback loop (BUpdate, its callback interfaces and loop types) and its
// SingletonBehaviour base class.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Marks an object that BUpdate can call back; the loop type says which of the interfaces below it uses.</summary>
public interface IAnyBUpdateCallback { }

public interface IBUpdateCallback : IAnyBUpdateCallback
{
    void OnBUpdate();
}

public interface ILateBUpdateCallback : IAnyBUpdateCallback
{
    void OnLateUpdate();
}

public interface IPostPostLateBUpdateCallback : IAnyBUpdateCallback
{
    void OnPostPostLateBUpdate();
}

public enum BUpdateLoopType
{
    BUpdate,
    LateBUpdate,
    PostPostLateBUpdate,
}

/// <summary>
/// Runs the registered callbacks each frame: BUpdate ones in Update, then, after every other LateUpdate, the
/// LateBUpdate ones and last the PostPostLateBUpdate ones, those from the last registered to the first. Its hidden
/// runner object is made on the first registration.
/// </summary>
[DefaultExecutionOrder(32000)]
public sealed class BUpdate : MonoBehaviour
{
    private static readonly List<IBUpdateCallback> updateCallbacks = new List<IBUpdateCallback>();
    private static readonly List<ILateBUpdateCallback> lateUpdateCallbacks = new List<ILateBUpdateCallback>();
    private static readonly List<IPostPostLateBUpdateCallback> postPostLateUpdateCallbacks = new List<IPostPostLateBUpdateCallback>();
    private static BUpdate runner;

    public static void RegisterCallback(IAnyBUpdateCallback callback, BUpdateLoopType loopType)
    {
        if (callback == null)
            throw new ArgumentNullException(nameof(callback));
        switch (loopType)
        {
            case BUpdateLoopType.BUpdate:
                Add(updateCallbacks, (IBUpdateCallback)callback);
                break;
            case BUpdateLoopType.LateBUpdate:
                Add(lateUpdateCallbacks, (ILateBUpdateCallback)callback);
                break;
            case BUpdateLoopType.PostPostLateBUpdate:
                Add(postPostLateUpdateCallbacks, (IPostPostLateBUpdateCallback)callback);
                break;
        }

        if (runner == null)
        {
            var host = new GameObject("BUpdate");
            DontDestroyOnLoad(host);
            runner = host.AddComponent<BUpdate>();
        }
    }

    public static void DeregisterCallback(IAnyBUpdateCallback callback, BUpdateLoopType loopType)
    {
        switch (loopType)
        {
            case BUpdateLoopType.BUpdate:
                updateCallbacks.Remove(callback as IBUpdateCallback);
                break;
            case BUpdateLoopType.LateBUpdate:
                lateUpdateCallbacks.Remove(callback as ILateBUpdateCallback);
                break;
            case BUpdateLoopType.PostPostLateBUpdate:
                postPostLateUpdateCallbacks.Remove(callback as IPostPostLateBUpdateCallback);
                break;
        }
    }

    private static void Add<T>(List<T> list, T callback)
    {
        if (!list.Contains(callback))
            list.Add(callback);
    }

    private void Update()
    {
        foreach (IBUpdateCallback callback in updateCallbacks.ToArray())
            Run(callback, static c => c.OnBUpdate());
    }

    private void LateUpdate()
    {
        foreach (ILateBUpdateCallback callback in lateUpdateCallbacks.ToArray())
            Run(callback, static c => c.OnLateUpdate());
        // From the last to the first; an index past the end (callbacks removed meanwhile) is skipped.
        for (int i = postPostLateUpdateCallbacks.Count - 1; i >= 0; i--)
        {
            if (i < postPostLateUpdateCallbacks.Count)
                Run(postPostLateUpdateCallbacks[i], static c => c.OnPostPostLateBUpdate());
        }
    }

    private static void Run<T>(T callback, Action<T> call)
    {
        // A destroyed component's callback is skipped, and one failing callback doesn't stop the others.
        if (callback is UnityEngine.Object obj && obj == null)
            return;
        try
        {
            call(callback);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    private void OnDestroy()
    {
        if (runner == this)
            runner = null;
    }
}

/// <summary>A component the game keeps one of; Instance is the last one awoken and still alive.</summary>
public abstract class SingletonBehaviour<T> : MonoBehaviour where T : SingletonBehaviour<T>
{
    private static T instance;

    public static bool HasInstance => instance != null;

    public static T Instance => instance;

    protected virtual void Awake()
    {
        instance = (T)this;
    }

    protected virtual void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }
}
