using UnityEngine;

/// <summary>
/// Runs actions queued from other threads (the pipe's reader) on Unity's main thread, in the
/// order queued, during its Update. One instance sits in the scene.
/// </summary>
public class UnityMainThreadDispatcher : MonoBehaviour
{
    private static UnityMainThreadDispatcher instance;
    private readonly Queue<Action> queue = new();

    public static UnityMainThreadDispatcher Instance()
    {
        return instance ?? throw new InvalidOperationException("No UnityMainThreadDispatcher in the scene.");
    }

    public void Enqueue(Action action)
    {
        lock (queue)
        {
            queue.Enqueue(action);
        }
    }

    void Awake()
    {
        instance = this;
    }

    void Update()
    {
        while (true)
        {
            Action action;
            lock (queue)
            {
                if (!queue.TryDequeue(out action)) return;
            }
            action();
        }
    }
}
