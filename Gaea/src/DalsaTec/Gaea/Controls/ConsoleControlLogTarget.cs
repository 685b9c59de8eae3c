/*
 * Forwards log text to a terminal control held by a weak reference, so this target does not keep
 * the control alive; once the control is collected, writes are silently dropped.
 */
using DalsaTec.Gaea.Engine;
using System;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DalsaTec.Gaea.Controls;

public sealed class ConsoleControlLogTarget : ILogTextTarget {
    private readonly WeakReference<TerminalControl> _consoleReference;

    public ConsoleControlLogTarget(TerminalControl console) {
        ArgumentNullException.ThrowIfNull(console);
        _consoleReference = new WeakReference<TerminalControl>(console);
    }

    public void Write(string text) {
        if (_consoleReference.TryGetTarget(out var console))
            console.Write(text, false);
    }
}
