/*
 * Shows a scrolling log above a one-line input box and turns each Enter press into a lookup in a
 * case-insensitive table of commands, whose replies are written back to the log. Output goes
 * either straight into the log or into a buffer that a dispatcher timer types out a few characters
 * per tick. Before any immediate write, deletion or spinner, the buffer is flushed, so text always
 * appears in the order it was written. Commands registered as async show a spinner line while
 * their task runs. The same key handler also drives history recall, Tab completion over a cached
 * term list and font reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Weltevel.Diagnostics.Terminal;

public partial class TerminalControl : UserControl
{
    /// <summary>
    /// Runs at Render priority and types out `_pendingAnimationText`. It is running only while
    /// unwritten text remains.
    /// </summary>
    private readonly DispatcherTimer _animationTimer;
    /// <summary>
    /// Keyed case-insensitively, so "HELP" finds "help". Registering an existing name replaces the
    /// earlier command.
    /// </summary>
    private readonly Dictionary<string, ConsoleCommand> _commands = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Consecutive duplicates are never stored, because `AddCommandHistory` skips them.
    /// </summary>
    private readonly List<string> _commandHistory = new();
    /// <summary>
    /// Holds queued animated output. Characters before `_animationCursor` are already in the log;
    /// the rest are still waiting.
    /// </summary>
    private readonly StringBuilder _pendingAnimationText = new();
    private readonly List<AnimatedStatusLine> _activeStatusLines = [];
    /// <summary>
    /// Current Tab candidates. An empty list means the next Tab rebuilds it from the text at the
    /// caret.
    /// </summary>
    private readonly List<string> _autocompleteMatches = new();
    /// <summary>
    /// Sorted, de-duplicated completion terms. Null means stale; it is rebuilt lazily by
    /// `GetAutocompleteSource`.
    /// </summary>
    private string[] _autocompleteSource;
    private Func<IEnumerable<string>> _autocompleteSourceProvider;
    /// <summary>
    /// Index into `_autocompleteMatches`. -1 before the first Tab, so the first forward Tab lands
    /// on 0.
    /// </summary>
    private int _autocompleteIndex = -1;
    /// <summary>
    /// Whatever was being typed before Up was first pressed, restored when Down moves past the
    /// newest entry.
    /// </summary>
    private string _draftHistoryEntry = string.Empty;
    private string _autocompletePrefix = string.Empty;
    private string _autocompleteSuffix = string.Empty;
    /// <summary>
    /// Start of the token being completed. Text before it is kept as is on each Tab.
    /// </summary>
    private int _autocompletePrefixStart;
    /// <summary>
    /// Ranges from 0 to the history count. The count itself means "past the newest entry", where
    /// the draft is shown.
    /// </summary>
    private int _historyIndex;
    /// <summary>
    /// Number of buffered characters already appended to the log.
    /// </summary>
    private int _animationCursor;

    /// <summary>
    /// Two-way by default, so a bound host setting follows Ctrl+wheel zoom and Ctrl+0 reset.
    /// </summary>
    public static readonly DependencyProperty ConsoleFontSizeProperty = DependencyProperty.Register(
        nameof(ConsoleFontSize), typeof(double), typeof(TerminalControl),
        new FrameworkPropertyMetadata(13d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty MinimumFontSizeProperty = DependencyProperty.Register(
        nameof(MinimumFontSize), typeof(double), typeof(TerminalControl), new PropertyMetadata(8d));

    public static readonly DependencyProperty MaximumFontSizeProperty = DependencyProperty.Register(
        nameof(MaximumFontSize), typeof(double), typeof(TerminalControl), new PropertyMetadata(32d));

    public static readonly DependencyProperty FontSizeStepProperty = DependencyProperty.Register(
        nameof(FontSizeStep), typeof(double), typeof(TerminalControl), new PropertyMetadata(1d));

    public static readonly DependencyProperty PromptProperty = DependencyProperty.Register(
        nameof(Prompt), typeof(string), typeof(TerminalControl), new PropertyMetadata("> "));

    public static readonly DependencyProperty AnimationEnabledProperty = DependencyProperty.Register(
        nameof(AnimationEnabled), typeof(bool), typeof(TerminalControl), new PropertyMetadata(true));

    /// <summary>
    /// Only this property has a change callback, because the timer keeps its own copy of the
    /// interval.
    /// </summary>
    public static readonly DependencyProperty AnimationIntervalProperty = DependencyProperty.Register(
        nameof(AnimationInterval), typeof(TimeSpan), typeof(TerminalControl), new PropertyMetadata(TimeSpan.FromMilliseconds(25), OnAnimationTimerSettingChanged));

    public static readonly DependencyProperty AnimationSpeedMinProperty = DependencyProperty.Register(
        nameof(AnimationSpeedMin), typeof(int), typeof(TerminalControl), new PropertyMetadata(3));

    public static readonly DependencyProperty AnimationSpeedMaxProperty = DependencyProperty.Register(
        nameof(AnimationSpeedMax), typeof(int), typeof(TerminalControl), new PropertyMetadata(20));

    /// <summary>
    /// `Write` animates only when the length is strictly between the two thresholds. With the
    /// defaults, a 4-character "ok\r\n" is appended at once, and so is a 5000-character dump.
    /// </summary>
    public static readonly DependencyProperty AnimationThresholdMinProperty = DependencyProperty.Register(
        nameof(AnimationThresholdMin), typeof(int), typeof(TerminalControl), new PropertyMetadata(10));

    public static readonly DependencyProperty AnimationThresholdMaxProperty = DependencyProperty.Register(
        nameof(AnimationThresholdMax), typeof(int), typeof(TerminalControl), new PropertyMetadata(4000));

    public static readonly DependencyProperty ShowPromptProperty = DependencyProperty.Register(
        nameof(ShowPrompt), typeof(bool), typeof(TerminalControl), new PropertyMetadata(true));

    public TerminalControl()
    {
        InitializeComponent();

        // The change callback does not fire for the default value, so the initial interval is
        // copied here.
        _animationTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = AnimationInterval
        };
        _animationTimer.Tick += AnimateBufferedOutputTick;

        // Built-in commands go through the same registration as host commands. A host can
        // therefore override or remove them by name.
        RegisterCommand("help", "Wyświetla wszystkie komendy.", OnHelpCommand);
        RegisterCommand("clear", "Czyści terminal.", OnClearCommand);
        RegisterCommand("cls", "Czyści terminal.", OnClearCommand);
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
    /// Setting a new provider drops the cached term list, so the next Tab asks the provider again.
    /// </summary>
    public Func<IEnumerable<string>> AdditionalAutocompleteSource
    {
        get => _autocompleteSourceProvider;
        set
        {
            _autocompleteSourceProvider = value;
            InvalidateAutocompleteCache();
        }
    }

    /// <summary>
    /// A live view of the dictionary values, hidden commands included.
    /// </summary>
    public IReadOnlyCollection<ConsoleCommand> Commands => _commands.Values;

    /// <summary>
    /// Raised only after a known command finished without throwing. It is not raised for unknown
    /// names or failures.
    /// </summary>
    public event EventHandler<ConsoleCommandEventArgs> CommandExecuted;

    /// <summary>
    /// The synchronous handler is wrapped in a completed task so that `ExecuteAsync` awaits every
    /// command the same way. `isAsync: false` means no spinner is shown.
    /// </summary>
    public void RegisterCommand(string name, string description, Func<string[], string> handler, bool isHidden = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(handler);
        _commands[name] = new ConsoleCommand(
            name,
            description,
            arguments => Task.FromResult(handler(arguments)),
            IsAsync: false,
            isHidden);
        InvalidateAutocompleteCache();
    }

    /// <summary>
    /// Async commands get the spinner line while their task is pending.
    /// </summary>
    public void RegisterAsyncCommand(string name, string description, Func<string[], Task<string>> handler, bool isHidden = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(handler);
        _commands[name] = new ConsoleCommand(name, description, handler, IsAsync: true, isHidden);
        InvalidateAutocompleteCache();
    }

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
    /// Also clears the current Tab cycle, so a stale match list is never reused after the term set
    /// changes.
    /// </summary>
    public void InvalidateAutocompleteCache()
    {
        _autocompleteSource = null;
        ResetAutocompleteState();
    }

    /// <summary>
    /// Null or empty text is ignored. Callers on other threads are re-posted to the UI dispatcher
    /// before the log is touched.
    /// </summary>
    public void Write(string text, bool animate = true)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.BeginInvoke(() => Write(text, animate));
            return;
        }

        // Short and very long texts skip the typing effect.
        if (animate && AnimationEnabled &&
            text.Length > AnimationThresholdMin &&
            text.Length < AnimationThresholdMax)
        {
            EnqueueAnimatedText(text);
            return;
        }

        AppendImmediate(text);
    }

    /// <summary>
    /// Null writes just a line break.
    /// </summary>
    public void WriteLine(string text = null, bool animate = true)
    {
        Write((text ?? string.Empty) + Environment.NewLine, animate);
    }

    /// <summary>
    /// Does nothing before the log has a width, for example before layout.
    /// </summary>
    public void WriteSeparator(char character = '-')
    {
        var width = ResolveSeparatorWidth();
        if (width > 0)
        {
            WriteLine(new string(character, width));
        }
    }

    /// <summary>
    /// Removes the last non-empty line together with any trailing line breaks. For "a\nb\n", the
    /// trailing break is skipped, the previous '\n' is found at 1, and the log becomes "a\n". Text
    /// with no line break becomes empty.
    /// </summary>
    public void DeleteLastLine()
    {
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.BeginInvoke(DeleteLastLine);
            return;
        }

        // Pending animated text counts as part of the log, so it is flushed first and the real
        // last line is the one deleted.
        Flush();
        var text = LogBox.Text;
        if (text.Length == 0)
        {
            return;
        }

        var index = text.Length;
        // Steps back over trailing line breaks so that the line ended by them is the one deleted.
        while (index > 0 && text[index - 1] is '\n' or '\r')
        {
            index--;
        }

        // Searches from just before the last kept character for the break that ends the previous
        // line.
        var newLineIndex = text.LastIndexOf('\n', Math.Max(0, index - 1));
        LogBox.Text = newLineIndex >= 0 ? text[..(newLineIndex + 1)] : string.Empty;
        LogBox.CaretIndex = LogBox.Text.Length;
        LogBox.ScrollToEnd();
    }

    /// <summary>
    /// Writes out all not-yet-typed buffered text in one append, then stops the timer and empties
    /// the buffer.
    /// </summary>
    public void Flush()
    {
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.BeginInvoke(Flush);
            return;
        }

        if (_animationCursor < _pendingAnimationText.Length)
        {
            LogBox.AppendText(_pendingAnimationText.ToString(_animationCursor, _pendingAnimationText.Length - _animationCursor));
        }

        ResetAnimationQueue();
        LogBox.ScrollToEnd();
    }

    /// <summary>
    /// The queue is dropped rather than flushed, so pending animated text is discarded.
    /// </summary>
    public void Clear()
    {
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.BeginInvoke(Clear);
            return;
        }

        ResetAnimationQueue();
        LogBox.Clear();
    }

    public void FocusInput()
    {
        CommandBox.Focus();
        Keyboard.Focus(CommandBox);
    }

    public void ResetFontSize()
    {
        ConsoleFontSize = 13;
    }

    /// <summary>
    /// The flush fixes the spinner's start position after all earlier output, including the echoed
    /// command line.
    /// </summary>
    private AnimatedStatusLine BeginAnimatedStatusLine()
    {
        Flush();
        var animation = new AnimatedStatusLine(this);
        animation.Start();
        return animation;
    }

    /// <summary>
    /// When everything queued has been typed, the buffer is reset instead of growing. Otherwise the
    /// text joins the tail of the queue.
    /// </summary>
    private void EnqueueAnimatedText(string text)
    {
        if (_animationCursor == _pendingAnimationText.Length)
        {
            _pendingAnimationText.Clear();
            _animationCursor = 0;
        }

        _pendingAnimationText.Append(text);
        if (!_animationTimer.IsEnabled)
        {
            _animationTimer.Start();
        }
    }

    /// <summary>
    /// Flushing first keeps immediate text from overtaking animated text that is still queued.
    /// </summary>
    private void AppendImmediate(string text)
    {
        Flush();
        LogBox.AppendText(text);
        LogBox.ScrollToEnd();
    }

    /// <summary>
    /// Appends the next slice on each tick and stops the timer once the cursor reaches the end.
    /// </summary>
    private void AnimateBufferedOutputTick(object sender, EventArgs e)
    {
        var remaining = _pendingAnimationText.Length - _animationCursor;
        if (remaining <= 0)
        {
            ResetAnimationQueue();
            return;
        }

        // The step is scaled by the whole buffer length, not by what remains, so a long burst
        // keeps its pace to the end.
        var charactersToWrite = Math.Min(GetAnimationStep(_pendingAnimationText.Length), remaining);
        LogBox.AppendText(_pendingAnimationText.ToString(_animationCursor, charactersToWrite));
        _animationCursor += charactersToWrite;
        LogBox.ScrollToEnd();

        if (_animationCursor >= _pendingAnimationText.Length)
        {
            ResetAnimationQueue();
        }
    }

    /// <summary>
    /// With the defaults, a 1000-character buffer gives 1000/50 = 20, within [3,20], so 20 per
    /// tick. A 125-character buffer gives 2.5, which rounds away from zero to 3. A 60-character
    /// buffer gives 1.2, which rounds to 1 and is raised to 3.
    /// </summary>
    private int GetAnimationStep(int bufferLength)
    {
        // A minimum below 1 would stall the typing, and a maximum below the minimum would invert
        // the clamp.
        var minimumStep = Math.Max(1, AnimationSpeedMin);
        var maximumStep = Math.Max(minimumStep, AnimationSpeedMax);
        var scaledStep = (int)Math.Round(bufferLength / 50.0, MidpointRounding.AwayFromZero);
        return Math.Clamp(scaledStep, minimumStep, maximumStep);
    }

    /// <summary>
    /// Shared end state for draining, flushing and clearing.
    /// </summary>
    private void ResetAnimationQueue()
    {
        _animationTimer.Stop();
        _pendingAnimationText.Clear();
        _animationCursor = 0;
    }

    /// <summary>
    /// Focus landing anywhere in the control is sent on to the input box.
    /// </summary>
    private void TerminalControl_GotFocus(object sender, RoutedEventArgs e)
    {
        FocusInput();
    }

    /// <summary>
    /// Clicking the read-only log also returns keyboard focus to the input.
    /// </summary>
    private void LogBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        FocusInput();
    }

    /// <summary>
    /// Only Ctrl+wheel zooms. Marking the event handled stops the log from also scrolling.
    /// </summary>
    private void TerminalControl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            return;
        }

        // Ordering the limits first keeps the clamp valid even if a host sets them reversed. With
        // the defaults, 13 plus one notch up gives 14, within [8,32].
        var minimum = Math.Min(MinimumFontSize, MaximumFontSize);
        var maximum = Math.Max(MinimumFontSize, MaximumFontSize);
        // A zero or negative step would make the wheel do nothing or zoom the wrong way.
        var step = Math.Max(0.1, FontSizeStep);
        ConsoleFontSize = Math.Clamp(ConsoleFontSize + (e.Delta > 0 ? step : -step), minimum, maximum);
        e.Handled = true;
    }

    /// <summary>
    /// Intervals of zero or less are ignored, and the timer keeps its previous interval.
    /// </summary>
    private static void OnAnimationTimerSettingChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        if (dependencyObject is TerminalControl terminalControl &&
            args.NewValue is TimeSpan interval &&
            interval > TimeSpan.Zero)
        {
            terminalControl._animationTimer.Interval = interval;
        }
    }

    /// <summary>
    /// Every branch resets the Tab cycle except Tab and Shift. Any edit or movement therefore starts
    /// a fresh completion.
    /// </summary>
    private async void CommandBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl with either the top-row or the keypad 0 restores the default size.
        if (e.Key is Key.NumPad0 or Key.D0 && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            ResetFontSize();
            e.Handled = true;
            return;
        }

        switch (e.Key)
        {
            case Key.Up:
                e.Handled = true;
                ResetAutocompleteState();
                NavigateHistory(-1);
                break;

            case Key.Down:
                e.Handled = true;
                ResetAutocompleteState();
                NavigateHistory(1);
                break;

            // Handled, so Tab never moves focus away. Shift+Tab cycles backward.
            case Key.Tab:
                e.Handled = true;
                CycleAutocomplete(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
                    ? -1
                    : 1);
                break;

            case Key.Enter:
                e.Handled = true;
                // The box is cleared before awaiting, so the user can type again while an async
                // command runs.
                var commandText = CommandBox.Text;
                CommandBox.Clear();
                ResetAutocompleteState();
                await ExecuteAsync(commandText);
                break;

            // Pressing Shift alone keeps the Tab cycle, so Shift+Tab can step back through it.
            case Key.LeftShift:
            case Key.RightShift:
                break;

            default:
                ResetAutocompleteState();
                break;
        }
    }

    /// <summary>
    /// Public, so the host can run command text as if it were typed. Blank input is ignored and is
    /// not echoed or stored in history.
    /// </summary>
    public async Task ExecuteAsync(string commandText)
    {
        if (string.IsNullOrWhiteSpace(commandText))
        {
            return;
        }

        var trimmedCommand = commandText.Trim();
        AddCommandHistory(trimmedCommand);
        WriteLine(Prompt + trimmedCommand);

        // Splits on spaces only, and runs of spaces produce no empty arguments. "echo  a b" gives
        // name "echo" with arguments ["a","b"].
        var segments = trimmedCommand.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var commandName = segments[0];
        // A command with no arguments receives an empty array, never null.
        var arguments = segments.Length > 1 ? segments[1..] : [];
        AnimatedStatusLine animation = null;

        try
        {
            if (_commands.TryGetValue(commandName, out var command))
            {
                if (command.IsAsync)
                {
                    animation = BeginAnimatedStatusLine();
                }

                // A synchronous handler that throws does so inside this call, so it reaches the
                // same catch as a faulted task.
                var response = await command.Handler(arguments);
                // The spinner line is removed before the reply is written, so the reply takes its
                // place. Null is set so the catch will not stop it a second time.
                animation?.Stop();
                animation = null;
                // An empty reply writes nothing; `clear` relies on this to leave the log empty.
                if (!string.IsNullOrEmpty(response))
                {
                    WriteLine(response);
                }

                CommandExecuted?.Invoke(this, new ConsoleCommandEventArgs(command, arguments));
            }
            else
            {
                WriteLine("Nieznana komenda: " + commandName);
            }
        }
        catch (Exception ex)
        {
            // Failures are reported in the log and never escape to the async void key handler.
            animation?.Stop();
            WriteLine("Błąd komendy: " + ex.Message);
        }
    }

    /// <summary>
    /// Also resets navigation to "past the newest" and drops any saved draft.
    /// </summary>
    private void AddCommandHistory(string commandText)
    {
        if (_commandHistory.Count == 0 || !string.Equals(_commandHistory[^1], commandText, StringComparison.Ordinal))
        {
            _commandHistory.Add(commandText);
        }

        _historyIndex = _commandHistory.Count;
        _draftHistoryEntry = string.Empty;
    }

    /// <summary>
    /// -1 moves to older entries and +1 to newer ones. With [a,b], Up shows b, Up shows a, a
    /// further Up stays on a, and two Downs return to the draft.
    /// </summary>
    private void NavigateHistory(int direction)
    {
        if (_commandHistory.Count == 0)
        {
            return;
        }

        if (direction > 0 && _historyIndex == _commandHistory.Count)
        {
            return;
        }

        // The draft is captured only on leaving the "past newest" slot, so browsing never
        // overwrites it.
        if (direction < 0 && _historyIndex == _commandHistory.Count)
        {
            _draftHistoryEntry = CommandBox.Text;
        }

        _historyIndex = Math.Clamp(_historyIndex + direction, 0, _commandHistory.Count);
        ApplyCommandBoxText(_historyIndex < _commandHistory.Count
            ? _commandHistory[_historyIndex]
            : _draftHistoryEntry);
    }

    private void ApplyCommandBoxText(string text)
    {
        CommandBox.Text = text;
        CommandBox.CaretIndex = text.Length;
    }

    /// <summary>
    /// Builds matches on the first Tab, then replaces the token at the caret with the next match
    /// and leaves the caret after it.
    /// </summary>
    private void CycleAutocomplete(int direction)
    {
        if (_autocompleteMatches.Count == 0)
        {
            RefreshAutocomplete();
        }

        if (_autocompleteMatches.Count == 0)
        {
            return;
        }

        // Wraps at both ends. From -1, forward goes to 0 and backward goes to the last match.
        _autocompleteIndex += direction;
        if (_autocompleteIndex >= _autocompleteMatches.Count)
        {
            _autocompleteIndex = 0;
        }
        else if (_autocompleteIndex < 0)
        {
            _autocompleteIndex = _autocompleteMatches.Count - 1;
        }

        var match = _autocompleteMatches[_autocompleteIndex];
        // Text before the token is unchanged by earlier replacements, so cutting at the saved
        // start stays valid across repeated Tabs.
        var prefix = CommandBox.Text[.._autocompletePrefixStart];
        CommandBox.Text = prefix + match + _autocompleteSuffix;
        CommandBox.CaretIndex = prefix.Length + match.Length;
    }

    /// <summary>
    /// The token around the caret is found by whitespace. The part before the caret is the search
    /// prefix, and the rest of that token is thrown away on completion.
    /// </summary>
    private void RefreshAutocomplete()
    {
        var text = CommandBox.Text;
        var caretIndex = Math.Clamp(CommandBox.CaretIndex, 0, text.Length);
        _autocompletePrefixStart = GetTokenStart(text, caretIndex);
        var tokenEnd = GetTokenEnd(text, caretIndex);
        _autocompletePrefix = text[_autocompletePrefixStart..caretIndex];
        _autocompleteSuffix = text[tokenEnd..];
        var source = GetAutocompleteSource();
        _autocompleteMatches.Clear();
        // An empty prefix matches every term, so Tab on an empty box cycles through all of them.
        var exactMatches = source
            .Where(match => match.StartsWith(_autocompletePrefix, StringComparison.OrdinalIgnoreCase))
            .OrderBy(match => match, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (exactMatches.Count > 0)
        {
            _autocompleteMatches.AddRange(exactMatches);
        }
        else
        {
            // Used only when no term starts with the prefix. Terms containing it elsewhere are
            // ordered by where the hit occurs, then alphabetically, so "lp" lists "help".
            _autocompleteMatches.AddRange(
                source
                    .Select(match => new
                    {
                        Value = match,
                        Index = match.IndexOf(_autocompletePrefix, StringComparison.OrdinalIgnoreCase)
                    })
                    .Where(match => match.Index >= 0)
                    .OrderBy(match => match.Index)
                    .ThenBy(match => match.Value, StringComparer.OrdinalIgnoreCase)
                    .Select(match => match.Value));
        }

        // Ready for the first Tab to land on index 0 or, going backward, on the last match.
        _autocompleteIndex = -1;
    }

    /// <summary>
    /// Combines visible command names with the host's extra terms, drops blanks and
    /// case-insensitive duplicates, and sorts them. The result is cached until invalidated.
    /// </summary>
    private string[] GetAutocompleteSource()
    {
        if (_autocompleteSource is not null)
        {
            return _autocompleteSource;
        }

        IEnumerable<string> additionalAutocompleteTerms;

        // A throwing provider only loses its own terms; command names are still offered.
        try
        {
            additionalAutocompleteTerms = AdditionalAutocompleteSource?.Invoke()?.ToArray() ?? [];
        }
        catch
        {
            additionalAutocompleteTerms = [];
        }

        _autocompleteSource = _commands.Values
            .Where(command => !command.IsHidden)
            .Select(command => command.Name)
            .Concat(additionalAutocompleteTerms)
            .Where(term => !string.IsNullOrWhiteSpace(term))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(match => match, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return _autocompleteSource;
    }

    /// <summary>
    /// Moves left from the caret to just after the previous whitespace. For "run he" with the caret
    /// at 6, it returns 4.
    /// </summary>
    private static int GetTokenStart(string text, int caretIndex)
    {
        var index = Math.Clamp(caretIndex, 0, text.Length);
        while (index > 0 && !char.IsWhiteSpace(text[index - 1]))
        {
            index--;
        }

        return index;
    }

    /// <summary>
    /// Moves right from the caret to the next whitespace or the end of the text.
    /// </summary>
    private static int GetTokenEnd(string text, int caretIndex)
    {
        var index = Math.Clamp(caretIndex, 0, text.Length);
        while (index < text.Length && !char.IsWhiteSpace(text[index]))
        {
            index++;
        }

        return index;
    }

    private void ResetAutocompleteState()
    {
        _autocompleteMatches.Clear();
        _autocompleteIndex = -1;
        _autocompletePrefix = string.Empty;
        _autocompleteSuffix = string.Empty;
        _autocompletePrefixStart = 0;
    }

    /// <summary>
    /// Hidden commands are left out. Names are padded to 16 characters so that the descriptions
    /// line up.
    /// </summary>
    private string OnHelpCommand(string[] arguments)
    {
        return string.Join(Environment.NewLine, _commands.Values
            .Where(command => !command.IsHidden)
            .OrderBy(command => command.Name)
            .Select(command => $"{command.Name,-16}{command.Description}"));
    }

    /// <summary>
    /// Returns null so that no reply line is written into the just-cleared log.
    /// </summary>
    private string OnClearCommand(string[] arguments)
    {
        Clear();
        return null;
    }

    /// <summary>
    /// Counts how many "M" glyphs fit across the log at its current font and DPI, minus one. A
    /// 400-unit width with 8-unit glyphs gives 49.
    /// </summary>
    private int ResolveSeparatorWidth()
    {
        if (LogBox.ActualWidth <= 0)
        {
            return 0;
        }

        var formattedText = new FormattedText(
            "M",
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(LogBox.FontFamily, LogBox.FontStyle, LogBox.FontWeight, LogBox.FontStretch),
            LogBox.FontSize,
            Brushes.Black,
            VisualTreeHelper.GetDpi(LogBox).PixelsPerDip);

        return formattedText.WidthIncludingTrailingWhitespace > 0
            ? Math.Max(0, (int)(LogBox.ActualWidth / formattedText.WidthIncludingTrailingWhitespace) - 1)
            : 0;
    }

    /// <summary>
    /// A spinner line written at the end of the log that replaces its own text in place on each
    /// frame. Any output appended after it is kept.
    /// </summary>
    private sealed class AnimatedStatusLine
    {
        private static readonly string[] Frames = ["⠋", "⠙", "⠹", "⠸", "⠼", "⠴", "⠦", "⠧"];

        private readonly TerminalControl _owner;
        private readonly DispatcherTimer _timer;
        private int _startIndex;
        private int _frameIndex;
        private bool _stopped;
        private string _currentText = string.Empty;

        /// <summary>
        /// The spinner uses the owner's dispatcher, so it ticks on the same thread that owns the
        /// log box.
        /// </summary>
        public AnimatedStatusLine(TerminalControl owner)
        {
            _owner = owner;
            // This overload of the timer constructor starts the timer. The timer is stopped at
            // once so that no frame is drawn before `Start` records the position.
            _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(180), DispatcherPriority.Background, Tick, owner.Dispatcher);
            _timer.Stop();
        }

        /// <summary>
        /// Records where the spinner text begins and draws the first frame immediately. A stopped
        /// spinner cannot be restarted.
        /// </summary>
        public void Start()
        {
            if (_stopped)
            {
                return;
            }

            _startIndex = _owner.LogBox.Text.Length;
            UpdateFrame();
            _owner._activeStatusLines.Add(this);
            _timer.Start();
        }

        /// <summary>
        /// Stop is idempotent. The flag is set before the removal, so a tick that is already queued
        /// does nothing.
        /// </summary>
        public void Stop()
        {
            if (_stopped)
            {
                return;
            }

            _stopped = true;
            _timer.Stop();
            _owner._activeStatusLines.Remove(this);
            ReplaceCurrentLine(string.Empty);
        }

        /// <summary>
        /// Advances through the frames every 180 ms and wraps with the modulo.
        /// </summary>
        private void Tick(object sender, EventArgs e)
        {
            if (_stopped)
            {
                return;
            }

            _frameIndex = (_frameIndex + 1) % Frames.Length;
            UpdateFrame();
        }

        private void UpdateFrame()
        {
            ReplaceCurrentLine(Frames[_frameIndex] + " wykonywanie" + Environment.NewLine);
        }

        /// <summary>
        /// Swaps the previously written spinner text for the new text and leaves text before and
        /// after it untouched.
        /// </summary>
        private void ReplaceCurrentLine(string newText)
        {
            var currentText = _owner.LogBox.Text;
            // If the log became shorter than the recorded span, for example after a clear, the
            // spinner gives up and stops ticking.
            if (_startIndex < 0 ||
                _startIndex > currentText.Length ||
                _startIndex + _currentText.Length > currentText.Length)
            {
                _timer.Stop();
                return;
            }

            // If the expected spinner text is no longer at its recorded place, the log was changed
            // around it. The spinner then stops rather than overwrite other text.
            if (_currentText.Length > 0 &&
                !currentText.AsSpan(_startIndex, _currentText.Length).SequenceEqual(_currentText.AsSpan()))
            {
                _timer.Stop();
                return;
            }

            // Output written while the command ran sits in the suffix and is kept after the new
            // frame.
            var prefix = currentText[.._startIndex];
            var suffix = currentText[(_startIndex + _currentText.Length)..];
            _owner.LogBox.Text = prefix + newText + suffix;
            // Spinners further down the log shift with this one's change in length.
            foreach (var other in _owner._activeStatusLines)
            {
                if (other != this && other._startIndex > _startIndex)
                {
                    other._startIndex += newText.Length - _currentText.Length;
                }
            }

            _currentText = newText;
            _owner.LogBox.CaretIndex = _owner.LogBox.Text.Length;
            _owner.LogBox.ScrollToEnd();
        }
    }
}
