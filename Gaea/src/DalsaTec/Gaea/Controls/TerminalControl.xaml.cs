/*
 * A WPF console control that pairs an output text box (LogBox) with a command input box
 * (CommandBox). Enter in the input goes to ExecuteAsync, which echoes the line with the prompt and
 * splits it on spaces. It then runs a registered command (names are case-insensitive), or falls
 * back to a QActions registry entry, or reports the name as unknown. Output from Write is either
 * appended at once or queued in a pending buffer that a DispatcherTimer drains in chunks; Flush,
 * immediate writes and DeleteLastLine drain that buffer first so text keeps its order. Async
 * commands show a spinner line that rewrites its own span of the log, while Tab completion and
 * Up/Down history share the input box and reset each other's state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DalsaTec.Gaea.Commands;

namespace DalsaTec.Gaea.Controls;

public partial class TerminalControl : UserControl
{
    /// <summary>
    /// The default of 13 matches ResetFontSize, and the value binds two-way by default, so a bound
    /// source sees changes made by Ctrl+wheel and Ctrl+0.
    /// </summary>
    public static readonly DependencyProperty ConsoleFontSizeProperty = DependencyProperty.Register(nameof(ConsoleFontSize), typeof(double), typeof(TerminalControl), new FrameworkPropertyMetadata(13.0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// Lower bound for Ctrl+wheel zoom; if it exceeds MaximumFontSize the two are swapped when
    /// used.
    /// </summary>
    public static readonly DependencyProperty MinimumFontSizeProperty = DependencyProperty.Register(nameof(MinimumFontSize), typeof(double), typeof(TerminalControl), new PropertyMetadata(8.0d));

    public static readonly DependencyProperty MaximumFontSizeProperty = DependencyProperty.Register(nameof(MaximumFontSize), typeof(double), typeof(TerminalControl), new PropertyMetadata(32.0d));

    /// <summary>
    /// Zoom increment per wheel event; values below 0.1 are raised to 0.1 when used.
    /// </summary>
    public static readonly DependencyProperty FontSizeStepProperty = DependencyProperty.Register(nameof(FontSizeStep), typeof(double), typeof(TerminalControl), new PropertyMetadata(1.0d));

    /// <summary>
    /// Prepended to each command line when it is echoed into the log.
    /// </summary>
    public static readonly DependencyProperty PromptProperty = DependencyProperty.Register(nameof(Prompt), typeof(string), typeof(TerminalControl), new PropertyMetadata("> "));

    /// <summary>
    /// When false, every Write appends its text at once, whatever its length.
    /// </summary>
    public static readonly DependencyProperty AnimationEnabledProperty = DependencyProperty.Register(nameof(AnimationEnabled), typeof(bool), typeof(TerminalControl), new PropertyMetadata(true));

    /// <summary>
    /// The change callback pushes new positive intervals to the running timer; zero or negative
    /// values leave the timer's interval as it was.
    /// </summary>
    public static readonly DependencyProperty AnimationIntervalProperty = DependencyProperty.Register(nameof(AnimationInterval), typeof(TimeSpan), typeof(TerminalControl), new PropertyMetadata(TimeSpan.FromMilliseconds(25), OnAnimationIntervalChanged));

    /// <summary>
    /// Bounds for the characters appended per tick; the minimum is floored at 1 and the maximum
    /// raised to at least the minimum.
    /// </summary>
    public static readonly DependencyProperty AnimationSpeedMinProperty = DependencyProperty.Register(nameof(AnimationSpeedMin), typeof(int), typeof(TerminalControl), new PropertyMetadata(3));

    public static readonly DependencyProperty AnimationSpeedMaxProperty = DependencyProperty.Register(nameof(AnimationSpeedMax), typeof(int), typeof(TerminalControl), new PropertyMetadata(20));

    /// <summary>
    /// Texts of length at or below AnimationThresholdMin, or at or above AnimationThresholdMax,
    /// skip animation; with the defaults a 10-char text appears at once, an 11-char text animates,
    /// and one of 4000 or more chars appears at once.
    /// </summary>
    public static readonly DependencyProperty AnimationThresholdMinProperty = DependencyProperty.Register(nameof(AnimationThresholdMin), typeof(int), typeof(TerminalControl), new PropertyMetadata(10));

    public static readonly DependencyProperty AnimationThresholdMaxProperty = DependencyProperty.Register(nameof(AnimationThresholdMax), typeof(int), typeof(TerminalControl), new PropertyMetadata(4000));

    public static readonly DependencyProperty ShowPromptProperty = DependencyProperty.Register(nameof(ShowPrompt), typeof(bool), typeof(TerminalControl), new PropertyMetadata(true));

    /// <summary>
    /// Case-insensitive, so registering "Help" replaces "help" rather than adding a second entry.
    /// </summary>
    private readonly Dictionary<string, ConsoleCommand> _commands = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only consecutive exact repeats are skipped, so older duplicates can still appear.
    /// </summary>
    private readonly List<string> _history = [];
    private readonly DispatcherTimer _animationTimer;
    /// <summary>
    /// Queued animated text; characters before _pendingPosition have already been appended to
    /// LogBox.
    /// </summary>
    private readonly StringBuilder _pendingText = new();
    private readonly List<string> _autocompleteMatches = [];
    private int _autocompleteIndex = -1;
    private string _autocompletePrefix = string.Empty;
    private string _autocompleteSuffix = string.Empty;
    /// <summary>
    /// Sorted candidate names cached for Tab; null means they are rebuilt on the next Tab press.
    /// </summary>
    private string[]? _autocompleteCandidates;
    private int _autocompleteStart;
    private Func<IEnumerable<string>>? _additionalAutocompleteSource;
    /// <summary>
    /// Equals _history.Count when the user is not browsing history.
    /// </summary>
    private int _historyIndex;
    /// <summary>
    /// Input text saved when browsing starts, restored when Down moves past the newest entry.
    /// </summary>
    private string _historyDraft = string.Empty;
    private int _pendingPosition;
    /// <summary>
    /// Spinner lines currently shown, so that one spinner changing length can shift the recorded
    /// offsets of the others.
    /// </summary>
    private readonly List<AnimatedStatusLine> _activeStatuses = [];

    public TerminalControl()
    {
        InitializeComponent();

        // The interval is read once here; later changes arrive through OnAnimationIntervalChanged.
        _animationTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = AnimationInterval
        };
        _animationTimer.Tick += AnimationTimer_OnTick;

        // Built-ins use the same registry, so a host can replace or remove them by name.
        RegisterCommand("help", "Lists all commands.", ShowHelp);
        RegisterCommand("clear", "Clears the console.", _ => { Clear(); return null; });
        RegisterCommand("cls", "Clears the console.", _ => { Clear(); return null; });
    }

    public bool ShowPrompt
    {
        get => (bool)GetValue(ShowPromptProperty);
        set => SetValue(ShowPromptProperty, value);
    }

    public double ConsoleFontSize
    {
        get => (double)GetValue(ConsoleFontSizeProperty);
        set => SetValue(ConsoleFontSizeProperty, value);
    }

    public double MinimumFontSize
    {
        get => (double)GetValue(MinimumFontSizeProperty);
        set => SetValue(MinimumFontSizeProperty, value);
    }

    public double MaximumFontSize
    {
        get => (double)GetValue(MaximumFontSizeProperty);
        set => SetValue(MaximumFontSizeProperty, value);
    }

    public double FontSizeStep
    {
        get => (double)GetValue(FontSizeStepProperty);
        set => SetValue(FontSizeStepProperty, value);
    }

    public string Prompt
    {
        get => (string)GetValue(PromptProperty);
        set => SetValue(PromptProperty, value);
    }

    public bool AnimationEnabled
    {
        get => (bool)GetValue(AnimationEnabledProperty);
        set => SetValue(AnimationEnabledProperty, value);
    }

    public TimeSpan AnimationInterval
    {
        get => (TimeSpan)GetValue(AnimationIntervalProperty);
        set => SetValue(AnimationIntervalProperty, value);
    }

    public int AnimationSpeedMin
    {
        get => (int)GetValue(AnimationSpeedMinProperty);
        set => SetValue(AnimationSpeedMinProperty, value);
    }

    public int AnimationSpeedMax
    {
        get => (int)GetValue(AnimationSpeedMaxProperty);
        set => SetValue(AnimationSpeedMaxProperty, value);
    }

    public int AnimationThresholdMin
    {
        get => (int)GetValue(AnimationThresholdMinProperty);
        set => SetValue(AnimationThresholdMinProperty, value);
    }

    public int AnimationThresholdMax
    {
        get => (int)GetValue(AnimationThresholdMaxProperty);
        set => SetValue(AnimationThresholdMaxProperty, value);
    }

    /// <summary>
    /// Provides additional, host-specific candidates for tab autocompletion.
    /// The terminal caches the results until the autocomplete cache is invalidated.
    /// </summary>
    public Func<IEnumerable<string>>? AdditionalAutocompleteSource
    {
        get => _additionalAutocompleteSource;
        set
        {
            _additionalAutocompleteSource = value;
            InvalidateAutocompleteCache();
        }
    }

    /// <summary>
    /// A live view of the dictionary's values, hidden commands included.
    /// </summary>
    public IReadOnlyCollection<ConsoleCommand> Commands => _commands.Values;

    /// <summary>
    /// Raised only after a registered command completes without throwing; QActions fallbacks,
    /// unknown names and failures do not raise it.
    /// </summary>
    public event EventHandler<ConsoleCommandEventArgs>? CommandExecuted;

    /// <summary>
    /// The synchronous handler is wrapped in a completed Task and marked not async, so no spinner
    /// is shown; exceptions it throws surface when ExecuteAsync invokes it and are caught there.
    /// </summary>
    public void RegisterCommand(string name, string description, Func<string[], string?> handler, bool isHidden = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(handler);

        _commands[name] = new ConsoleCommand(
            name,
            description,
            args => Task.FromResult(handler(args)),
            false, isHidden);

        // Dropping the cache lets the new name show up on the next Tab.
        InvalidateAutocompleteCache();
    }

    public void RegisterAsyncCommand(string name, string description, Func<string[], Task<string?>> handler, bool isHidden = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(handler);

        // IsAsync makes ExecuteAsync show a spinner line while the handler runs.
        _commands[name] = new ConsoleCommand(name, description, handler, IsAsync: true, IsHidden: isHidden);
        InvalidateAutocompleteCache();
    }

    /// <summary>
    /// Matching is case-insensitive, and built-ins can be removed too; the cache is only dropped
    /// when something was actually removed.
    /// </summary>
    public bool RemoveCommand(string name)
    {
        var removed = _commands.Remove(name);
        if (removed)
        {
            InvalidateAutocompleteCache();
        }

        return removed;
    }

    /// <summary>
    /// Also ends any Tab cycle in progress; hosts call this when the results of
    /// AdditionalAutocompleteSource change.
    /// </summary>
    public void InvalidateAutocompleteCache()
    {
        _autocompleteCandidates = null;
        ResetAutocomplete();
    }

    public void Write(string text, bool animate = true)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // Off the UI thread the call is posted asynchronously and returns before the text appears;
        // posted writes run in the order they were posted.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => Write(text, animate)));
            return;
        }

        if (!animate || !AnimationEnabled || text.Length <= AnimationThresholdMin || text.Length >= AnimationThresholdMax)
        {
            WriteImmediately(text);
            return;
        }

        // Queued text is appended after whatever is still pending, so order is kept.
        QueueAnimatedText(text);
    }

    public void WriteLine(string? text = null, bool animate = true)
    {
        // The newline counts toward the animation threshold: on Windows "hello" becomes 7 chars
        // and is written at once.
        Write((text ?? string.Empty) + Environment.NewLine, animate);
    }

    public void WriteSeparator(char character = '-')
    {
        // Returns 0 before LogBox has a width, in which case nothing is written.
        var charactersPerLine = CalculateCharactersPerLine();
        if (charactersPerLine > 0)
        {
            WriteLine(new string(character, charactersPerLine));
        }
    }

    public void DeleteLastLine()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(DeleteLastLine));
            return;
        }

        // Flushing first makes pending animated text part of the last line that is removed.
        Flush();

        var text = LogBox.Text;
        if (text.Length == 0)
        {
            return;
        }

        var line = text.Length;
        // Trailing CR/LF are skipped so the line before the final line break is the one removed;
        // for "a\r\nb\r\n" the scan stops at index 4, the search finds '\n' at 2, and "a\r\n"
        // remains.
        while (line > 0 && (text[line - 1] == '\n' || text[line - 1] == '\r'))
        {
            line--;
        }

        // Math.Max keeps the search start valid when the text is only line breaks; when no '\n'
        // exists, everything is cleared.
        var start = text.LastIndexOf('\n', Math.Max(0, line - 1));
        // Replacing Text can move or shorten the span a spinner occupies, in which case that
        // spinner's range check fails and its timer stops.
        LogBox.Text = start >= 0 ? text[..(start + 1)] : string.Empty;
        LogBox.CaretIndex = LogBox.Text.Length;
        LogBox.ScrollToEnd();
    }

    public void Flush()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(Flush));
            return;
        }

        // Appends all not-yet-shown pending text in one go, then empties the buffer and stops the
        // timer.
        if (_pendingPosition < _pendingText.Length)
        {
            LogBox.AppendText(_pendingText.ToString(_pendingPosition, _pendingText.Length - _pendingPosition));
        }

        ResetAnimation();
        LogBox.ScrollToEnd();
    }

    public void Clear()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(Clear));
            return;
        }

        // Pending text that has not yet been appended is dropped, not flushed.
        ResetAnimation();
        LogBox.Clear();
    }

    public void FocusInput()
    {
        // Sets both logical and keyboard focus so typing goes straight into the input.
        CommandBox.Focus();
        Keyboard.Focus(CommandBox);
    }

    public void ResetFontSize()
    {
        ConsoleFontSize = 13;
    }

    public async Task ExecuteAsync(string commandText)
    {
        if (string.IsNullOrWhiteSpace(commandText))
        {
            return;
        }

        // The trimmed text is what is stored in history and echoed.
        var trimmedCommand = commandText.Trim();
        AddToHistory(trimmedCommand);
        WriteLine(Prompt + trimmedCommand);

        // Only spaces separate arguments and there is no quoting, so "say a  b" gives name "say"
        // and args ["a", "b"].
        var parts = trimmedCommand.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var name = parts[0];
        var args = parts.Length > 1 ? parts[1..] : [];
        AnimatedStatusLine? status = null;

        try
        {
            if (_commands.TryGetValue(name, out var command))
            {
                if (command.IsAsync)
                {
                    // StartAnimatedStatus flushes first, so the spinner sits after the echoed
                    // command line.
                    status = StartAnimatedStatus();
                }

                var result = await command.Handler(args);
                // The spinner is removed before the result is written, so the result takes its
                // place in the log.
                status?.Remove();
                status = null;

                if (!string.IsNullOrEmpty(result))
                {
                    WriteLine(result);
                }

                CommandExecuted?.Invoke(this, new ConsoleCommandEventArgs(command, args));
            }
            else if (await TryExecuteQAActionAsync(name, args))
            {
                return;
            }
            else
            {
                WriteLine($"Unknown command: {name}");
            }
        }
        catch (Exception ex)
        {
            status?.Remove();
            WriteLine($"Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Matches an action Id case-insensitively and runs it synchronously, wrapping the outcome in a
    /// completed Task.
    /// </summary>
    private static Task<bool> TryExecuteQAActionAsync(string name, string[] args)
    {
        var action = QActions.Registry.All.FirstOrDefault(
            x => string.Equals(x.Id, name, StringComparison.OrdinalIgnoreCase));
        if (action is null)
        {
            return Task.FromResult(false);
        }

        // No args calls the no-argument overload, a single arg is passed as a string, and two or
        // more pass the whole array.
        var argument = args.Length switch
        {
            0 => (object?)null,
            1 => args[0],
            _ => args
        };

        if (argument is null)
        {
            QActions.Execute(action.Id);
        }
        else
        {
            QActions.Execute(action.Id, argument);
        }

        return Task.FromResult(true);
    }

    private AnimatedStatusLine StartAnimatedStatus()
    {
        // Without flushing, LogBox.Text.Length would be read before queued text lands and the
        // spinner would start in the wrong place.
        Flush();
        var status = new AnimatedStatusLine(this);
        status.Start();
        return status;
    }

    /// <summary>
    /// A spinner line owning the span from _start to _start plus the length of _currentText in
    /// LogBox.Text, rewritten every 180 ms by replacing that span while text after it stays in
    /// place.
    /// </summary>
    private sealed class AnimatedStatusLine
    {
        /// <summary>
        /// Eight frames cycled in order; _frame wraps back to 0 after the last.
        /// </summary>
        private static readonly string[] Frames = ["⣷", "⣯", "⣟", "⡿", "⢿", "⣻", "⣽", "⣾"];
        private readonly TerminalControl _console;
        private readonly DispatcherTimer _timer;
        private int _start;
        private int _frame;
        private bool _removed;
        private string _currentText = string.Empty;

        public AnimatedStatusLine(TerminalControl console)
        {
            _console = console;
            // This DispatcherTimer constructor starts the timer, so it is stopped here until Start
            // has placed the first frame.
            _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(180), DispatcherPriority.Background, OnTick, console.Dispatcher);
            _timer.Stop();
        }

        public void Start()
        {
            // Once removed, a spinner cannot be started again.
            if (_removed)
            {
                return;
            }

            // The span begins at the current end of the log, so the first frame is appended.
            _start = _console.LogBox.Text.Length;
            UpdateText();
            _console._activeStatuses.Add(this);
            _timer.Start();
        }

        public void Remove()
        {
            // Remove is idempotent, so the success and error paths in ExecuteAsync can both call
            // it.
            if (_removed)
            {
                return;
            }

            _removed = true;
            _timer.Stop();
            _console._activeStatuses.Remove(this);
            ReplaceCurrentText(string.Empty);
        }

        private void OnTick(object? sender, EventArgs e)
        {
            if (_removed)
            {
                return;
            }

            // With 8 frames, frame 7 wraps to 0.
            _frame = (_frame + 1) % Frames.Length;
            UpdateText();
        }

        private void UpdateText()
        {
            ReplaceCurrentText(Frames[_frame] + " Running in background..." + Environment.NewLine);
        }

        /// <summary>
        /// Checks that the recorded span still lies inside the text and still holds the last
        /// written frame; if Clear, DeleteLastLine or other edits changed it, the timer stops and
        /// the log is left alone.
        /// </summary>
        private void ReplaceCurrentText(string replacement)
        {
            var text = _console.LogBox.Text;
            if (_start < 0 || _start > text.Length || _start + _currentText.Length > text.Length)
            {
                _timer.Stop();
                return;
            }

            if (_currentText.Length > 0 && !text.AsSpan(_start, _currentText.Length).SequenceEqual(_currentText.AsSpan()))
            {
                _timer.Stop();
                return;
            }

            // Setting Text rewrites the whole content; text appended after the spinner is kept in
            // the tail.
            _console.LogBox.Text = text[.._start] + replacement + text[(_start + _currentText.Length)..];
            // Removing a 28-char frame such as "⣷ Running in background...\r\n" gives a delta of
            // -28, moving the starts of later spinners back by 28.
            var delta = replacement.Length - _currentText.Length;
            foreach (var other in _console._activeStatuses)
            {
                if (other != this && other._start > _start)
                {
                    other._start += delta;
                }
            }

            _currentText = replacement;
            _console.LogBox.CaretIndex = _console.LogBox.Text.Length;
            _console.LogBox.ScrollToEnd();
        }
    }

    private void QueueAnimatedText(string text)
    {
        // When everything queued has been shown, the buffer is reused from zero instead of
        // growing.
        if (_pendingPosition == _pendingText.Length)
        {
            _pendingText.Clear();
            _pendingPosition = 0;
        }

        _pendingText.Append(text);

        if (!_animationTimer.IsEnabled)
        {
            _animationTimer.Start();
        }
    }

    private void WriteImmediately(string text)
    {
        // Flushing first keeps earlier queued text ahead of this text.
        Flush();
        LogBox.AppendText(text);
        LogBox.ScrollToEnd();
    }

    private void AnimationTimer_OnTick(object? sender, EventArgs e)
    {
        var remaining = _pendingText.Length - _pendingPosition;
        if (remaining <= 0)
        {
            ResetAnimation();
            return;
        }

        // Chunk size is based on the whole buffer length, not on what remains, so speed stays the
        // same throughout one burst.
        var chunkSize = Math.Min(CalculateChunkSize(_pendingText.Length), remaining);
        LogBox.AppendText(_pendingText.ToString(_pendingPosition, chunkSize));
        _pendingPosition += chunkSize;
        LogBox.ScrollToEnd();

        if (_pendingPosition >= _pendingText.Length)
        {
            ResetAnimation();
        }
    }

    /// <summary>
    /// Length divided by 50, rounded away from zero and clamped; with the defaults 100 chars gives
    /// 2, raised to 3, 500 gives 10, and 2000 gives 40, capped at 20, which takes 100 ticks or
    /// about 2.5 s at 25 ms.
    /// </summary>
    private int CalculateChunkSize(int textLength)
    {
        var min = Math.Max(1, AnimationSpeedMin);
        var max = Math.Max(min, AnimationSpeedMax);
        return Math.Clamp((int)Math.Round(textLength / 50d, MidpointRounding.AwayFromZero), min, max);
    }

    /// <summary>
    /// Discards unwritten text; callers that must keep it call Flush, which appends it first.
    /// </summary>
    private void ResetAnimation()
    {
        _animationTimer.Stop();
        _pendingText.Clear();
        _pendingPosition = 0;
    }

    /// <summary>
    /// Ctrl+0 resets the zoom. Up/Down browse history, Tab cycles completions (Shift reverses) and
    /// Enter runs the line. A lone Shift is ignored so Shift+Tab keeps the cycle, and any other key
    /// ends it.
    /// </summary>
    private async void CommandBox_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if ((e.Key == Key.D0 || e.Key == Key.NumPad0) && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            ResetFontSize();
            e.Handled = true;
            return;
        }

        switch (e.Key)
        {
            case Key.Up:
                e.Handled = true;
                ResetAutocomplete();
                ShowPreviousCommand();
                break;
            case Key.Down:
                e.Handled = true;
                ResetAutocomplete();
                ShowNextCommand();
                break;
            case Key.Tab:
                e.Handled = true;
                CycleAutocomplete(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1);
                break;
            case Key.Enter:
                e.Handled = true;
                var text = CommandBox.Text;
                // The input is cleared before awaiting, so typing can continue while a long
                // command runs.
                CommandBox.Clear();
                ResetAutocomplete();
                await ExecuteAsync(text);
                break;
            case Key.LeftShift:
            case Key.RightShift:
                break;
            default:
                ResetAutocomplete();
                break;
        }
    }

    private void CycleAutocomplete(int direction)
    {
        // Matches are built only at the start of a cycle; later Tabs reuse them instead of
        // matching against the already completed text.
        if (_autocompleteMatches.Count == 0)
        {
            StartAutocomplete();
        }

        if (_autocompleteMatches.Count == 0)
        {
            return;
        }

        // Wraps both ways: with 3 matches and index -1, Tab picks 0 and Shift+Tab picks 2.
        _autocompleteIndex = direction > 0
            ? (_autocompleteIndex + 1 >= _autocompleteMatches.Count ? 0 : _autocompleteIndex + 1)
            : (_autocompleteIndex <= 0 ? _autocompleteMatches.Count - 1 : _autocompleteIndex - 1);

        var completion = _autocompleteMatches[_autocompleteIndex];
        // The text before the token is kept, the token is replaced by the completion, the saved
        // suffix is appended, and the caret lands after the completion.
        var prefix = CommandBox.Text[.._autocompleteStart];
        CommandBox.Text = prefix + completion + _autocompleteSuffix;
        CommandBox.CaretIndex = prefix.Length + completion.Length;
    }

    /// <summary>
    /// Finds the whitespace-bounded token at the caret; the part before the caret is the prefix and
    /// the rest of the token is dropped. For "help x" with the caret at 3, the prefix is "hel" and
    /// the suffix is " x". Any token can be completed, not only the command name.
    /// </summary>
    private void StartAutocomplete()
    {
        var text = CommandBox.Text;
        var caret = Math.Clamp(CommandBox.CaretIndex, 0, text.Length);
        _autocompleteStart = FindTokenStart(text, caret);
        var tokenEnd = FindTokenEnd(text, caret);
        _autocompletePrefix = text[_autocompleteStart..caret];
        _autocompleteSuffix = text[tokenEnd..];

        var startsWithPrefix = GetAutocompleteCandidates()
            .Where(x => x.StartsWith(_autocompletePrefix, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();

        _autocompleteMatches.Clear();
        // Prefix matches win; only when none exist are substring matches used, ordered by where
        // the text occurs. An empty prefix matches every candidate.
        if (startsWithPrefix.Count > 0)
        {
            _autocompleteMatches.AddRange(startsWithPrefix);
        }
        else
        {
            _autocompleteMatches.AddRange(GetAutocompleteCandidates()
                .Select(x => new { Value = x, Index = x.IndexOf(_autocompletePrefix, StringComparison.OrdinalIgnoreCase) })
                .Where(x => x.Index >= 0)
                .OrderBy(x => x.Index)
                .ThenBy(x => x.Value, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Value));
        }

        _autocompleteIndex = -1;
    }

    private string[] GetAutocompleteCandidates()
    {
        if (_autocompleteCandidates is not null)
        {
            return _autocompleteCandidates;
        }

        IEnumerable<string> additional;
        try
        {
            // ToArray enumerates the host source once; if it throws, completion falls back to
            // command names only.
            additional = AdditionalAutocompleteSource?.Invoke()?.ToArray() ?? Array.Empty<string>();
        }
        catch
        {
            additional = Array.Empty<string>();
        }

        // Hidden commands, blank entries and case-insensitive duplicates are removed, and the
        // result is sorted.
        _autocompleteCandidates = _commands.Values.Where(x => !x.IsHidden).Select(x => x.Name)
            .Concat(additional)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return _autocompleteCandidates;
    }

    /// <summary>
    /// Walks left from the caret to just after the previous whitespace, or to 0.
    /// </summary>
    private static int FindTokenStart(string text, int caret)
    {
        caret = Math.Clamp(caret, 0, text.Length);
        while (caret > 0 && !char.IsWhiteSpace(text[caret - 1]))
        {
            caret--;
        }

        return caret;
    }

    /// <summary>
    /// Walks right from the caret to the next whitespace, or to the end of the text.
    /// </summary>
    private static int FindTokenEnd(string text, int caret)
    {
        caret = Math.Clamp(caret, 0, text.Length);
        while (caret < text.Length && !char.IsWhiteSpace(text[caret]))
        {
            caret++;
        }

        return caret;
    }

    /// <summary>
    /// Leaves the candidate cache intact; only the current cycle is forgotten.
    /// </summary>
    private void ResetAutocomplete()
    {
        _autocompleteMatches.Clear();
        _autocompleteIndex = -1;
        _autocompletePrefix = string.Empty;
        _autocompleteSuffix = string.Empty;
        _autocompleteStart = 0;
    }

    private void AddToHistory(string command)
    {
        // The comparison is ordinal and case-sensitive, so "Help" after "help" is stored.
        if (_history.Count == 0 || !string.Equals(_history[^1], command, StringComparison.Ordinal))
        {
            _history.Add(command);
        }

        // Each execution resets browsing to the end and drops the saved draft.
        _historyIndex = _history.Count;
        _historyDraft = string.Empty;
    }

    private void ShowPreviousCommand()
    {
        if (_history.Count == 0)
        {
            return;
        }

        // Leaving the end of the history saves what was typed so Down can restore it.
        if (_historyIndex == _history.Count)
        {
            _historyDraft = CommandBox.Text;
        }

        // Clamped at 0, so Up at the oldest entry shows it again.
        _historyIndex = Math.Max(0, _historyIndex - 1);
        SetCommandText(_history[_historyIndex]);
    }

    private void ShowNextCommand()
    {
        if (_history.Count == 0)
        {
            return;
        }

        // With 2 entries and the index at 1, Down moves to 2 and restores the draft; further Down
        // presses stay at 2.
        _historyIndex = Math.Min(_history.Count, _historyIndex + 1);
        SetCommandText(_historyIndex < _history.Count ? _history[_historyIndex] : _historyDraft);
    }

    private void SetCommandText(string text)
    {
        CommandBox.Text = text;
        CommandBox.CaretIndex = text.Length;
    }

    private string ShowHelp(string[] args)
    {
        // Names are left-aligned in 16 columns and hidden commands are omitted; arguments are
        // ignored.
        return string.Join(Environment.NewLine, _commands.Values.Where(x => !x.IsHidden).OrderBy(x => x.Name).Select(x => $"{x.Name,-16} {x.Description}"));
    }

    private int CalculateCharactersPerLine()
    {
        if (LogBox.ActualWidth <= 0)
        {
            return 0;
        }

        // The width of "W" in LogBox's current font is used as the column width.
        var typeface = new Typeface(LogBox.FontFamily, LogBox.FontStyle, LogBox.FontWeight, LogBox.FontStretch);
        var formattedText = new FormattedText("W", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, LogBox.FontSize, Brushes.Black, VisualTreeHelper.GetDpi(LogBox).PixelsPerDip);
        // One column is held back; a 600-unit box with an 8-unit "W" gives 75 - 1 = 74.
        return formattedText.WidthIncludingTrailingWhitespace > 0
            ? Math.Max(0, (int)(LogBox.ActualWidth / formattedText.WidthIncludingTrailingWhitespace) - 1)
            : 0;
    }

    /// <summary>
    /// Focus landing anywhere in the control is passed on to the input box.
    /// </summary>
    private void OnGotFocus(object sender, RoutedEventArgs e)
    {
        FocusInput();
    }

    private void LogBox_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Clicking the log moves focus back to the input box.
        FocusInput();
    }

    private static void OnAnimationIntervalChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is TerminalControl terminal && e.NewValue is TimeSpan interval && interval > TimeSpan.Zero)
        {
            terminal._animationTimer.Interval = interval;
        }
    }

    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only Ctrl+wheel zooms; otherwise the event is left for normal scrolling.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            return;
        }

        var min = Math.Min(MinimumFontSize, MaximumFontSize);
        var max = Math.Max(MinimumFontSize, MaximumFontSize);
        var step = Math.Max(0.1d, FontSizeStep);
        // Each wheel event moves one step whatever its Delta magnitude; with the defaults 13 goes
        // to 14, and at 32 it stays at 32.
        var delta = e.Delta > 0 ? step : -step;
        ConsoleFontSize = Math.Clamp(ConsoleFontSize + delta, min, max);
        e.Handled = true;
    }
}
