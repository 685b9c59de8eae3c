/*
 * Holds process-wide application, engine and undo state in static fields. Setting App or Engine
 * stores the value and then raises the matching event synchronously on the setting thread, while
 * Undo is stored without notice. Subscription uses lock-free compare-and-swap loops, so handlers
 * can be added or removed from any thread.
 */
namespace DalsaTec.Gaea.Engine;

public static class State
{
    public delegate void AppStateChangedHandler(ApplicationState state);
    public delegate void EngineStateChangedHandler(EngineState state);

    private static ApplicationState _app;
    private static EngineState _engine;
    private static UndoState _undo;

    private static EngineStateChangedHandler _engineStateChanged;
    private static AppStateChangedHandler _appStateChanged;

    public static ApplicationState App
    {
        get => _app;
        set
        {
            // The value is stored before the event fires, so handlers that read App see the new
            // value; there is no equality check, so assigning the same value raises the event
            // again.
            _app = value;
            OnAppStateChanged();
        }
    }

    public static EngineState Engine
    {
        get => _engine;
        set
        {
            _engine = value;
            OnEngineStateChanged();
        }
    }

    /// <summary>
    /// Puts the engine into the idle state and reports idle progress.
    /// </summary>
    /// <param name="honorSuspension">When true, a suspended engine stays suspended.</param>
    public static void SetEngineIdle(bool honorSuspension = true)
    {
        // With honorSuspension true, a Suspended engine is left untouched; with false, or in any
        // other state, the engine becomes Idling and the progress is reported.
        if (!honorSuspension || Engine != EngineState.Suspended)
        {
            Engine = EngineState.Idling;
            ProgressTracker.SetProgress(ResourceArrays.GetSingle(7));
        }
    }

    public static UndoState Undo
    {
        get => _undo;
        // Unlike App and Engine, assigning Undo raises no event.
        set => _undo = value;
    }

    public static event EngineStateChangedHandler EngineStateChanged
    {
        add
        {
            EngineStateChangedHandler oldHandler;
            EngineStateChangedHandler currentHandler = _engineStateChanged;
            // Delegates are immutable, so each attempt builds a new combined list and installs it
            // only if the field still holds the list it was built from.
            do
            {
                oldHandler = currentHandler;
                EngineStateChangedHandler newHandler = (EngineStateChangedHandler)
                    Delegate.Combine(oldHandler, value);
                currentHandler = Interlocked.CompareExchange(ref _engineStateChanged, newHandler, oldHandler);
            } while (currentHandler != oldHandler);
        }
        remove
        {
            EngineStateChangedHandler oldHandler;
            EngineStateChangedHandler currentHandler = _engineStateChanged;
            do
            {
                oldHandler = currentHandler;
                // Delegate.Remove drops the last occurrence of value and yields null once the list
                // is empty, which the null check at invocation handles.
                EngineStateChangedHandler newHandler = (EngineStateChangedHandler)
                    Delegate.Remove(oldHandler, value);
                currentHandler = Interlocked.CompareExchange(ref _engineStateChanged, newHandler, oldHandler);
            } while (currentHandler != oldHandler);
        }
    }

    private static void OnEngineStateChanged()
    {
        // The field is read once, so a concurrent removal cannot cause a null call; handlers run
        // in subscription order, and an exception from one skips the rest.
        _engineStateChanged?.Invoke(Engine);
    }

    public static event AppStateChangedHandler AppStateChanged
    {
        add
        {
            AppStateChangedHandler oldHandler;
            AppStateChangedHandler currentHandler = _appStateChanged;
            do
            {
                oldHandler = currentHandler;
                AppStateChangedHandler newHandler = (AppStateChangedHandler)
                    Delegate.Combine(oldHandler, value);
                currentHandler = Interlocked.CompareExchange(ref _appStateChanged, newHandler, oldHandler);
            } while (currentHandler != oldHandler);
        }
        remove
        {
            AppStateChangedHandler oldHandler;
            AppStateChangedHandler currentHandler = _appStateChanged;
            do
            {
                oldHandler = currentHandler;
                AppStateChangedHandler newHandler = (AppStateChangedHandler)
                    Delegate.Remove(oldHandler, value);
                // Same retry rule as the engine event: a lost race reloads the current list and
                // removes again.
                currentHandler = Interlocked.CompareExchange(ref _appStateChanged, newHandler, oldHandler);
            } while (currentHandler != oldHandler);
        }
    }

    private static void OnAppStateChanged()
    {
        // Raised right after App is assigned, with the same ordering and exception behavior as the
        // engine event.
        _appStateChanged?.Invoke(App);
    }
}
