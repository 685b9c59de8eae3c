/*
 * Implements a WPF terminal-style control that runs registered commands and writes their output
 * into LogBox. Commands are kept by name in a case-insensitive table, typed into CommandBox and
 * run by ExecuteAsync, which echoes the line, awaits the handler and writes its result or error.
 * Output goes through Write, which either appends text at once or queues it for a Render-priority
 * timer that reveals it in batches; Flush and AppendImmediately drain that queue first so output
 * keeps its order. Async commands show an AnimatedStatusLine spinner that rewrites its own slice
 * of LogBox until finished. CommandBox keys drive history recall, Tab completion and Ctrl+0 font
 * reset, and Ctrl+wheel resizes the font; Write, Flush, Clear and DeleteLastLine re-post
 * themselves to the dispatcher when called off the UI thread.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Weltevel.Diagnostics.Terminal;

public partial class TerminalControl : UserControl
{
    /// <summary>
    /// The default of 13 matches ResetFontSize, and it binds two-way by default, so a bound source
    /// sees the Ctrl+wheel and Ctrl+0 changes.
    /// </summary>
    public static readonly DependencyProperty ConsoleFontSizeProperty =
        DependencyProperty.Register(
            nameof(ConsoleFontSize), typeof(double), typeof(TerminalControl),
            new FrameworkPropertyMetadata(13.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// MinimumFontSize and MaximumFontSize bound the Ctrl+wheel zoom; the wheel handler swaps them
    /// if the minimum is larger.
    /// </summary>
    public static readonly DependencyProperty MinimumFontSizeProperty =
        DependencyProperty.Register(
            nameof(MinimumFontSize), typeof(double), typeof(TerminalControl),
            new PropertyMetadata(8.0));

    public static readonly DependencyProperty MaximumFontSizeProperty =
        DependencyProperty.Register(
            nameof(MaximumFontSize), typeof(double), typeof(TerminalControl),
            new PropertyMetadata(32.0));

    /// <summary>
    /// Added or removed per wheel notch; the wheel handler raises anything below 0.1 to 0.1.
    /// </summary>
    public static readonly DependencyProperty FontSizeStepProperty =
        DependencyProperty.Register(
            nameof(FontSizeStep), typeof(double), typeof(TerminalControl),
            new PropertyMetadata(1.0));

    public static readonly DependencyProperty PromptProperty =
        DependencyProperty.Register(
            nameof(Prompt), typeof(string), typeof(TerminalControl),
            new PropertyMetadata("> "));

    public static readonly DependencyProperty AnimationEnabledProperty =
        DependencyProperty.Register(
            nameof(AnimationEnabled), typeof(bool), typeof(TerminalControl),
            new PropertyMetadata(true));

    /// <summary>
    /// Later changes reach the already-built animation timer through OnAnimationIntervalChanged.
    /// </summary>
    public static readonly DependencyProperty AnimationIntervalProperty =
        DependencyProperty.Register(
            nameof(AnimationInterval), typeof(TimeSpan), typeof(TerminalControl),
            new PropertyMetadata(TimeSpan.FromMilliseconds(25), OnAnimationIntervalChanged));

    /// <summary>
    /// Speed min and max bound how many characters each animation tick reveals.
    /// </summary>
    public static readonly DependencyProperty AnimationSpeedMinProperty =
        DependencyProperty.Register(
            nameof(AnimationSpeedMin), typeof(int), typeof(TerminalControl),
            new PropertyMetadata(3));

    public static readonly DependencyProperty AnimationSpeedMaxProperty =
        DependencyProperty.Register(
            nameof(AnimationSpeedMax), typeof(int), typeof(TerminalControl),
            new PropertyMetadata(20));

    /// <summary>
    /// Write animates only text strictly longer than AnimationThresholdMin and strictly shorter
    /// than AnimationThresholdMax; with the defaults that is 11 to 3999 characters.
    /// </summary>
    public static readonly DependencyProperty AnimationThresholdMinProperty =
        DependencyProperty.Register(
            nameof(AnimationThresholdMin), typeof(int), typeof(TerminalControl),
            new PropertyMetadata(10));

    public static readonly DependencyProperty AnimationThresholdMaxProperty =
        DependencyProperty.Register(
            nameof(AnimationThresholdMax), typeof(int), typeof(TerminalControl),
            new PropertyMetadata(4000));

    public static readonly DependencyProperty ShowPromptProperty =
        DependencyProperty.Register(
            nameof(ShowPrompt), typeof(bool), typeof(TerminalControl),
            new PropertyMetadata(true));

    /// <summary>
    /// Case-insensitive keys, so "HELP" runs help and registering "Help" replaces an existing
    /// "help".
    /// </summary>
    private readonly Dictionary<string, ConsoleCommand> commands =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Executed commands without consecutive repeats; historyIndex equal to history.Count is the
    /// draft position past the newest entry.
    /// </summary>
    private readonly List<string> history = [];
    /// <summary>
    /// Animated text waiting to be shown; pendingOutputIndex counts how many of its characters are
    /// already in LogBox.
    /// </summary>
    private readonly StringBuilder pendingOutput = new();
    private readonly DispatcherTimer animationTimer;
    /// <summary>
    /// Candidates from the last BuildCompletions; an empty list makes the next Tab rebuild them
    /// from the current text.
    /// </summary>
    private readonly List<string> completionCandidates = [];
    private int completionIndex = -1;
    private string completionToken = string.Empty;
    private string completionSuffix = string.Empty;
    private int completionTokenStart;
    /// <summary>
    /// Text being typed when Up first left the draft position, restored when Down moves past the
    /// newest entry.
    /// </summary>
    private string historyDraft = string.Empty;
    private int historyIndex;
    private int pendingOutputIndex;
    private Func<IEnumerable<string>>? additionalAutocompleteSource;
    /// <summary>
    /// Null until completion first needs it, and set back to null by InvalidateAutocompleteCache.
    /// </summary>
    private string[]? autocompleteCache;
    /// <summary>
    /// Spinners on screen, so one spinner changing length can move the start positions of those
    /// after it.
    /// </summary>
    private readonly List<AnimatedStatusLine> activeStatusLines = [];

    public TerminalControl()
    {
        InitializeComponent();

        // The initial interval is copied here; later changes come through the property callback.
        animationTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = AnimationInterval
        };

        animationTimer.Tick += OnAnimationTick;

        // Built-ins go through the public registration path, so callers can replace or remove them
        // like any other command.
        RegisterCommand("help", "Shows available commands.", ShowHelp);
        RegisterCommand("cls", "Clears the terminal.", ExecuteCls);
        RegisterCommand("clear", "Clears the terminal.", ExecuteClear);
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

    public Func<IEnumerable<string>>? AdditionalAutocompleteSource
    {
        get => additionalAutocompleteSource;
        set
        {
            additionalAutocompleteSource = value;
            // The cached list holds this source's values; later changes inside the source are seen
            // only after another invalidation.
            InvalidateAutocompleteCache();
        }
    }

    public IReadOnlyCollection<ConsoleCommand> Commands => commands.Values;

    public event EventHandler<ConsoleCommandEventArgs>? CommandExecuted;

    public void RegisterCommand(string name, string description, Func<string[], string> handler, bool isHidden = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(handler);

        // The sync handler is wrapped in a completed task so ExecuteAsync awaits every command the
        // same way; an exception it throws surfaces when ExecuteAsync calls Handler, inside its
        // try.
        commands[name] = new ConsoleCommand(name, description, _ => Task.FromResult(handler(_)), false, isHidden);
        InvalidateAutocompleteCache();
    }

    public void RegisterAsyncCommand(string name, string description, Func<string[], Task<string?>> handler, bool isHidden = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(handler);

        // IsAsync true makes ExecuteAsync show a spinner while the handler is awaited.
        commands[name] = new ConsoleCommand(name, description, handler, true, isHidden);
        InvalidateAutocompleteCache();
    }

    public bool RemoveCommand(string name)
    {
        bool removed = commands.Remove(name);

        if (removed)
        {
            InvalidateAutocompleteCache();
        }

        return removed;
    }

    public void InvalidateAutocompleteCache()
    {
        autocompleteCache = null;
        // Any Tab cycle in progress is dropped too, since its candidates came from the old list.
        ResetCompletion();
    }

    public void Write(string text, bool animate = true)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // Off the UI thread the call is posted to the dispatcher and returns at once, so the text
        // appears later, in posting order.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => Write(text, animate));
            return;
        }

        // Example with defaults: a 10-character text is appended at once, an 11-character one is
        // animated.
        bool isEligibleForAnimation =
            animate &&
            AnimationEnabled &&
            text.Length > AnimationThresholdMin &&
            text.Length < AnimationThresholdMax;

        if (isEligibleForAnimation)
        {
            QueueAnimatedText(text);
        }
        else
        {
            AppendImmediately(text);
        }
    }

    public void WriteLine(string? text = null, bool animate = true)
    {
        // A null text writes only a newline, and the newline counts toward the animation
        // thresholds.
        Write((text ?? string.Empty) + Environment.NewLine, animate);
    }

    public void WriteSeparator(char character = '-')
    {
        int charactersPerLine = GetCharactersPerLine();

        // GetCharactersPerLine yields zero before layout, and then nothing is written.
        if (charactersPerLine <= 0)
        {
            return;
        }

        WriteLine(new string(character, charactersPerLine));
    }

    public void DeleteLastLine()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(DeleteLastLine);
            return;
        }

        // Queued animated text goes out first, so the line removed is really the last one.
        Flush();

        string text = LogBox.Text;

        if (text.Length == 0)
        {
            return;
        }

        // Trailing line breaks are skipped so the last non-empty line is removed; for "a\nb\n"
        // index stops at 3, the previous '\n' is at 1, and "a\n" remains.
        int index = text.Length;

        while (index > 0 && text[index - 1] is '\n' or '\r')
        {
            index--;
        }

        // Math.Max keeps the search start valid when index reached 0.
        int previousLineBreak = text.LastIndexOf('\n', Math.Max(0, index - 1));

        // The kept text ends with its line break; with no earlier break the log becomes empty.
        LogBox.Text = previousLineBreak >= 0 ? text[..(previousLineBreak + 1)] : string.Empty;
        LogBox.CaretIndex = LogBox.Text.Length;
        LogBox.ScrollToEnd();
    }

    public void Flush()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(Flush);
            return;
        }

        // Only the part not yet shown is appended.
        if (pendingOutputIndex < pendingOutput.Length)
        {
            LogBox.AppendText(pendingOutput.ToString(pendingOutputIndex, pendingOutput.Length - pendingOutputIndex));
        }

        // Resets the queue and stops the timer once its text is out.
        StopAnimation();
        LogBox.ScrollToEnd();
    }

    public void Clear()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(Clear);
            return;
        }

        // Queued animated text is dropped, not flushed; spinners then find their text gone and
        // stop in Replace.
        StopAnimation();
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

    public async Task ExecuteAsync(string commandText)
    {
        if (string.IsNullOrWhiteSpace(commandText))
        {
            return;
        }

        string command = commandText.Trim();

        // The trimmed text is stored and echoed; the echo goes through WriteLine and may itself be
        // animated.
        AddToHistory(command);
        WriteLine($"{Prompt}{command}");

        // Splits on spaces only; a trimmed non-blank command always leaves at least one part, so "
        // echo  a b " gives name "echo" and arguments "a", "b".
        string[] parts = command.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string commandName = parts[0];
        string[] arguments = parts.Length > 1 ? parts[1..] : [];

        AnimatedStatusLine? statusLine = null;

        try
        {
            if (commands.TryGetValue(commandName, out ConsoleCommand? definition))
            {
                if (definition.IsAsync)
                {
                    statusLine = CreateStatusLine();
                }

                // ConfigureAwait(true) resumes on the UI thread, which the spinner's Finish needs
                // since it edits LogBox without a dispatcher check.
                string? result = await definition.Handler(arguments).ConfigureAwait(true);

                // The spinner is removed before the result is written; nulling it keeps the catch
                // block from finishing it again.
                statusLine?.Finish();
                statusLine = null;

                if (!string.IsNullOrEmpty(result))
                {
                    WriteLine(result);
                }

                // Raised only after a successful handler call, not for unknown commands or
                // failures.
                CommandExecuted?.Invoke(this, new ConsoleCommandEventArgs(definition, arguments));
            }
            else
            {
                WriteLine("Unknown Command: " + commandName);
            }
        }
        catch (Exception exception)
        {
            // Exceptions from sync handlers, async handlers and CommandExecuted subscribers all
            // end here; only the message is shown.
            statusLine?.Finish();
            WriteLine("Error: " + exception.Message);
        }
    }

    private AnimatedStatusLine CreateStatusLine()
    {
        // Queued text is flushed first so the spinner starts after all earlier output instead of
        // being overtaken by it.
        Flush();

        var line = new AnimatedStatusLine(this);
        line.Start();

        return line;
    }

    private void QueueAnimatedText(string text)
    {
        // Once everything queued has been shown, the buffer restarts at zero; otherwise new text
        // follows the unshown text so order is kept.
        if (pendingOutputIndex == pendingOutput.Length)
        {
            pendingOutput.Clear();
            pendingOutputIndex = 0;
        }

        pendingOutput.Append(text);

        // A running timer picks up the appended text on its next ticks.
        if (!animationTimer.IsEnabled)
        {
            animationTimer.Start();
        }
    }

    private void AppendImmediately(string text)
    {
        // Flushing first keeps earlier animated text ahead of this text.
        Flush();
        LogBox.AppendText(text);
        LogBox.ScrollToEnd();
    }

    private void OnAnimationTick(object? sender, EventArgs e)
    {
        int remainingCharacters = pendingOutput.Length - pendingOutputIndex;

        if (remainingCharacters <= 0)
        {
            StopAnimation();
            return;
        }

        // The batch is sized from the whole buffer, including already shown text, so a longer
        // queue reveals faster.
        int batchSize = Math.Min(GetBatchSize(pendingOutput.Length), remainingCharacters);

        LogBox.AppendText(pendingOutput.ToString(pendingOutputIndex, batchSize));
        pendingOutputIndex += batchSize;
        LogBox.ScrollToEnd();

        if (pendingOutputIndex >= pendingOutput.Length)
        {
            StopAnimation();
        }
    }

    /// <summary>
    /// Rounds length / 50 and clamps it; with defaults 1000 characters gives 20, 100 gives 2 which
    /// becomes 3, and 5000 gives 100 which becomes 20.
    /// </summary>
    private int GetBatchSize(int totalLength)
    {
        int minimumBatchSize = Math.Max(1, AnimationSpeedMin);
        // A maximum below the minimum is raised to it, and the minimum is at least 1, so each tick
        // always makes progress.
        int maximumBatchSize = Math.Max(minimumBatchSize, AnimationSpeedMax);
        int calculatedBatchSize = (int)Math.Round(totalLength / 50.0, MidpointRounding.AwayFromZero);

        return Math.Clamp(calculatedBatchSize, minimumBatchSize, maximumBatchSize);
    }

    private void StopAnimation()
    {
        animationTimer.Stop();
        pendingOutput.Clear();
        pendingOutputIndex = 0;
    }

    /// <summary>
    /// An async void handler: on Enter WPF gets control back while the command runs.
    /// </summary>
    private async void OnCommandBoxPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is Key.D0 or Key.NumPad0 && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            ResetFontSize();
            e.Handled = true;
            return;
        }

        Key key = e.Key;

        switch (key)
        {
            case Key.Up:
                e.Handled = true;
                // Recalling history replaces the text, so any completion cycle is dropped.
                ResetCompletion();
                ShowPreviousHistory();
                break;

            case Key.Down:
                e.Handled = true;
                ResetCompletion();
                ShowNextHistory();
                break;

            case Key.Tab:
                e.Handled = true;
                // Shift+Tab walks the candidates backward.
                CycleCompletion(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1);
                break;

            case Key.Enter:
                e.Handled = true;
                string input = CommandBox.Text;

                // The box is cleared before the await, so it is already empty while the command
                // runs.
                CommandBox.Clear();
                ResetCompletion();

                await ExecuteAsync(input).ConfigureAwait(true);
                break;

            // Shift on its own keeps the completion state, so holding Shift for Shift+Tab does not
            // restart the cycle.
            case Key.LeftShift:
            case Key.RightShift:
                break;

            default:
                // Any other key may edit the text, so the next Tab rebuilds the candidates.
                ResetCompletion();
                break;
        }
    }

    private void CycleCompletion(int direction)
    {
        if (completionCandidates.Count == 0)
        {
            BuildCompletions();
        }

        if (completionCandidates.Count == 0)
        {
            return;
        }

        // Wraps both ways: from the initial -1, Tab lands on 0 and Shift+Tab on the last
        // candidate.
        completionIndex += direction;

        if (completionIndex >= completionCandidates.Count)
        {
            completionIndex = 0;
        }
        else if (completionIndex < 0)
        {
            completionIndex = completionCandidates.Count - 1;
        }

        string replacement = completionCandidates[completionIndex];
        // Replacements change text only from completionTokenStart onward, so this prefix stays the
        // same across the cycle.
        string prefix = CommandBox.Text[..completionTokenStart];

        // The text after the original token is kept, and the caret goes right after the inserted
        // candidate.
        CommandBox.Text = prefix + replacement + completionSuffix;
        CommandBox.CaretIndex = prefix.Length + replacement.Length;
    }

    private void BuildCompletions()
    {
        string text = CommandBox.Text;
        int caretIndex = Math.Clamp(CommandBox.CaretIndex, 0, text.Length);

        completionTokenStart = FindTokenStart(text, caretIndex);

        int tokenEnd = FindTokenEnd(text, caretIndex);
        // The token ends at the caret while the suffix starts at the token's end, so for "he|lp x"
        // the token is "he", the suffix is " x", and picking "help" gives "help x".
        completionToken = text[completionTokenStart..caretIndex];
        completionSuffix = text[tokenEnd..];

        string[] sources = GetAutocompleteSource();

        completionCandidates.Clear();

        // An empty token is a prefix of every source, so Tab on blank input cycles through all of
        // them.
        List<string> prefixMatches = sources
            .Where(_ => _.StartsWith(completionToken, StringComparison.OrdinalIgnoreCase))
            .OrderBy(_ => _, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (prefixMatches.Count > 0)
        {
            completionCandidates.AddRange(prefixMatches);
        }
        else
        {
            // Without prefix matches, substring matches are used, ordered by where the token
            // occurs and then alphabetically.
            completionCandidates.AddRange(sources
                .Select(_ => new { Value = _, Index = _.IndexOf(completionToken, StringComparison.OrdinalIgnoreCase) })
                .Where(_ => _.Index >= 0)
                .OrderBy(_ => _.Index)
                .ThenBy(_ => _.Value, StringComparer.OrdinalIgnoreCase)
                .Select(_ => _.Value));
        }

        completionIndex = -1;
    }

    private string[] GetAutocompleteSource()
    {
        if (autocompleteCache != null)
        {
            return autocompleteCache;
        }

        IEnumerable<string> extraValues;

        try
        {
            // A failing extra source is ignored, and completion falls back to command names alone.
            extraValues = AdditionalAutocompleteSource?.Invoke()?.ToArray() ?? [];
        }
        catch
        {
            extraValues = [];
        }

        // Hidden commands and blank values are left out; case-insensitive duplicates keep their
        // first occurrence, so command names win over extra values.
        autocompleteCache = commands.Values
            .Where(_ => !_.IsHidden)
            .Select(_ => _.Name)
            .Concat(extraValues)
            .Where(_ => !string.IsNullOrWhiteSpace(_))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(_ => _, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return autocompleteCache;
    }

    private static int FindTokenStart(string text, int caretIndex)
    {
        // Tokens are runs of non-whitespace; the start walks left from the caret to the nearest
        // whitespace.
        int start = Math.Clamp(caretIndex, 0, text.Length);

        while (start > 0 && !char.IsWhiteSpace(text[start - 1]))
        {
            start--;
        }

        return start;
    }

    private static int FindTokenEnd(string text, int caretIndex)
    {
        int end = Math.Clamp(caretIndex, 0, text.Length);

        while (end < text.Length && !char.IsWhiteSpace(text[end]))
        {
            end++;
        }

        return end;
    }

    private void ResetCompletion()
    {
        completionCandidates.Clear();
        completionIndex = -1;
        completionToken = string.Empty;
        completionSuffix = string.Empty;
        completionTokenStart = 0;
    }

    private void AddToHistory(string command)
    {
        // Ordinal comparison, so "help" after "Help" is stored as a new entry.
        if (history.Count == 0 || !string.Equals(history[^1], command, StringComparison.Ordinal))
        {
            history.Add(command);
        }

        // Each executed command puts navigation back at the draft position with an empty draft.
        historyIndex = history.Count;
        historyDraft = string.Empty;
    }

    private void ShowPreviousHistory()
    {
        if (history.Count == 0)
        {
            return;
        }

        // The draft is saved only when leaving the draft position, not on every Up.
        if (historyIndex == history.Count)
        {
            historyDraft = CommandBox.Text;
        }

        // Further Up presses stay on the oldest entry.
        historyIndex = Math.Max(0, historyIndex - 1);
        SetCommandText(history[historyIndex]);
    }

    private void ShowNextHistory()
    {
        if (history.Count == 0)
        {
            return;
        }

        // Already at the draft position, Down does nothing.
        if (historyIndex >= history.Count)
        {
            return;
        }

        historyIndex = Math.Min(history.Count, historyIndex + 1);
        // Moving past the newest entry brings back the saved draft.
        SetCommandText(historyIndex < history.Count ? history[historyIndex] : historyDraft);
    }

    private void SetCommandText(string value)
    {
        CommandBox.Text = value;
        CommandBox.CaretIndex = value.Length;
    }

    private string ShowHelp(string[]? arguments)
    {
        // Lists visible commands alphabetically, each name left-aligned in 16 columns before its
        // description.
        return string.Join(
            Environment.NewLine,
            commands.Values
                .Where(_ => !_.IsHidden)
                .OrderBy(_ => _.Name, StringComparer.OrdinalIgnoreCase)
                .Select(_ => $"{_.Name,-16}  {_.Description}"));
    }

    /// <summary>
    /// Measures one "W" in LogBox's font and divides the box width by it; 800 pixels at 8 pixels
    /// per character gives 100 - 1 = 99.
    /// </summary>
    private int GetCharactersPerLine()
    {
        if (LogBox.ActualWidth <= 0)
        {
            return 0;
        }

        var typeface = new Typeface(LogBox.FontFamily, LogBox.FontStyle, LogBox.FontWeight, LogBox.FontStretch);

        var formattedText = new FormattedText(
            "W",
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            LogBox.FontSize,
            Brushes.Black,
            VisualTreeHelper.GetDpi(LogBox).PixelsPerDip);

        if (formattedText.WidthIncludingTrailingWhitespace <= 0)
        {
            return 0;
        }

        return Math.Max(0, (int)(LogBox.ActualWidth / formattedText.WidthIncludingTrailingWhitespace) - 1);
    }

    private void OnRootGotFocus(object sender, RoutedEventArgs e)
    {
        FocusInput();
    }

    private void OnLogBoxPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        FocusInput();
    }

    private static void OnAnimationIntervalChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Zero or negative intervals are ignored and the timer keeps its previous interval.
        if (d is TerminalControl terminal && e.NewValue is TimeSpan interval && interval > TimeSpan.Zero)
        {
            terminal.animationTimer.Interval = interval;
        }
    }

    private void OnRootPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            return;
        }

        // Example with defaults: one notch up from 13 proposes 14, which is clamped to the range 8
        // to 32.
        double minimum = Math.Min(MinimumFontSize, MaximumFontSize);
        double maximum = Math.Max(MinimumFontSize, MaximumFontSize);
        double step = Math.Max(0.1, FontSizeStep);
        double proposedValue = ConsoleFontSize + (e.Delta > 0 ? step : -step);

        ConsoleFontSize = Math.Clamp(proposedValue, minimum, maximum);
        e.Handled = true;
    }

    private string? ExecuteCls(string[] arguments)
    {
        Clear();
        return null;
    }

    private string? ExecuteClear(string[] arguments)
    {
        Clear();
        return null;
    }

    /// <summary>
    /// Spinner for an awaited async command: it owns the slice of LogBox starting at startIndex
    /// that holds exactly currentText, rewrites it every 180 ms with the next frame, and removes it
    /// on Finish.
    /// </summary>
    private sealed class AnimatedStatusLine
    {
        /// <summary>
        /// The four symbols twice over; the tick advances through them modulo the array length.
        /// </summary>
        private static readonly string[] Frames = ["|", "/", "-", "\\", "|", "/", "-", "\\"];

        private readonly TerminalControl owner;
        private readonly DispatcherTimer timer;
        private string currentText;
        private int startIndex;
        private int frameIndex;
        private bool finished;

        public AnimatedStatusLine(TerminalControl owner)
        {
            currentText = string.Empty;
            this.owner = owner;
            // This DispatcherTimer constructor starts the timer, so it is stopped until Start
            // records a position.
            timer = new DispatcherTimer(TimeSpan.FromMilliseconds(180), DispatcherPriority.Background, OnTick, owner.Dispatcher);
            timer.Stop();
        }

        public void Start()
        {
            if (finished)
            {
                return;
            }

            // The spinner is placed at the current end of the log.
            startIndex = owner.LogBox.Text.Length;
            Render();
            // Registered so other spinners can shift this one's start when they change length
            // before it.
            owner.activeStatusLines.Add(this);
            timer.Start();
        }

        public void Finish()
        {
            if (finished)
            {
                return;
            }

            // Set first, so repeated calls and pending ticks return early.
            finished = true;
            timer.Stop();
            owner.activeStatusLines.Remove(this);
            // Replacing with an empty string removes the spinner text together with its line
            // break.
            Replace(string.Empty);
        }

        private void OnTick(object? sender, EventArgs e)
        {
            if (finished)
            {
                return;
            }

            frameIndex = (frameIndex + 1) % Frames.Length;
            Render();
        }

        private void Render() => Replace(Frames[frameIndex] + " Working..." + Environment.NewLine);

        private void Replace(string text)
        {
            string current = owner.LogBox.Text;

            // If the log has been shortened, for example by Clear or DeleteLastLine, the slice no
            // longer exists and the spinner stops.
            if (startIndex < 0 || startIndex > current.Length || startIndex + currentText.Length > current.Length)
            {
                timer.Stop();
                return;
            }

            // If the slice no longer holds what this spinner last wrote, the log was changed
            // elsewhere and the spinner stops rather than overwrite it.
            if (currentText.Length > 0 && !current.AsSpan(startIndex, currentText.Length).SequenceEqual(currentText.AsSpan()))
            {
                timer.Stop();
                return;
            }

            // The whole Text is rebuilt, keeping everything before and after this spinner's slice.
            owner.LogBox.Text = current[..startIndex] + text + current[(startIndex + currentText.Length)..];
            // Spinners further down the log shift with this one's change in length.
            foreach (var other in owner.activeStatusLines)
            {
                if (other != this && other.startIndex > startIndex)
                {
                    other.startIndex += text.Length - currentText.Length;
                }
            }

            // The new text becomes what the next Replace checks for and how many characters it
            // replaces.
            currentText = text;
            owner.LogBox.CaretIndex = owner.LogBox.Text.Length;
            owner.LogBox.ScrollToEnd();
        }
    }
}
