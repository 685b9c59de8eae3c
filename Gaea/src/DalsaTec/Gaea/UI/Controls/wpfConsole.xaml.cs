using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text;
using System.Collections.Generic;
using System;
using System.ComponentModel;
using Timer = System.Timers.Timer;
#pragma warning disable CS8625 // Cannot convert null literal to non-nullable reference type.
#pragma warning disable CS8622 // Nullability of reference types in type of parameter doesn't match the target delegate.
namespace DalsaTec.Gaea.UI.Controls;

/// <summary>
/// Interaction logic for wpfConsole.xaml
/// </summary>
public partial class wpfConsole : UserControl
{
    #region Public Events and Handlers

    /// <summary>
    /// This is raised after each executed command, with the parsed arguments. Args is null when the
    /// input has no delimiter.
    /// </summary>
    public delegate void CommandExecutedHandler(object sender, CommandExecutionArgs e);
    public event CommandExecutedHandler? CommandExecuted;
    /// <summary>
    /// This is raised with command errors only when HandleExceptions is false.
    /// </summary>
    public delegate void ExceptionRaisedHandler(object sender, Exception e);
    public event ExceptionRaisedHandler? ExceptionRaised;

    #endregion Public Events and Handlers

    #region Private Fields
    private string textToAdd = string.Empty;
    private int loc = 0;
    /// <summary>
    /// The tick is 34 ms, so a step of 3 to 15 chars writes about 88 to 441 chars per second.
    /// </summary>
    internal Timer timer = new(34);
    private string? lastCommand;
    private bool isAlreadyAnimating = false;
    private bool promptShown = false;
    #endregion Private Fields

    public wpfConsole()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    #region Public Properties

    [Category("Console Animations")]
    public bool AnimationEnabled
    {
        get { return (bool)GetValue(AnimationEnabledProperty); }
        set { SetValue(AnimationEnabledProperty, value); }
    }

    [Category("Console Animations")]
    public int SpeedMin
    {
        get { return (int)GetValue(SpeedMinProperty); }
        set { SetValue(SpeedMinProperty, value); }
    }

    [Category("Console Animations")]
    public int SpeedMax
    {
        get { return (int)GetValue(SpeedMaxProperty); }
        set { SetValue(SpeedMaxProperty, value); }
    }

    [Category("Console Animations")]
    public int ThresholdMin
    {
        get { return (int)GetValue(ThresholdMinProperty); }
        set { SetValue(ThresholdMinProperty, value); }
    }

    [Category("Console Animations")]
    public int ThresholdMax
    {
        get { return (int)GetValue(ThresholdMaxProperty); }
        set { SetValue(ThresholdMaxProperty, value); }
    }

    [Category("Console")]
    public string PromptCharacter
    {
        get { return (string)GetValue(PromptCharacterProperty); }
        set { SetValue(PromptCharacterProperty, value); }
    }

    [Category("Console")]
    public string PromptText
    {
        get { return (string)GetValue(PromptTextProperty); }
        set { SetValue(PromptTextProperty, value); }
    }

    [Category("Console")]
    public bool ShowPrompt
    {
        get { return (bool)GetValue(ShowPromptProperty); }
        set { SetValue(ShowPromptProperty, value); }
    }

    [Category("Console")]
    public bool Selectable
    {
        get { return (bool)GetValue(SelectableProperty); }
        set { SetValue(SelectableProperty, value); }
    }

    [Category("Console")]
    public bool ShowSplashOnClear
    {
        get { return (bool)GetValue(ShowSplashOnClearProperty); }
        set { SetValue(ShowSplashOnClearProperty, value); }
    }

    [Category("Console")]
    public bool ShowSplash
    {
        get { return (bool)GetValue(ShowSplashProperty); }
        set { SetValue(ShowSplashProperty, value); }
    }

    [Category("Console")]
    public bool HandleExceptions
    {
        get { return (bool)GetValue(HandleExceptionsProperty); }
        set { SetValue(HandleExceptionsProperty, value); }
    }

    [Category("Messages and Commands")]
    public bool ShowExecutedCommand
    {
        get { return (bool)GetValue(ShowExecutedCommandProperty); }
        set { SetValue(ShowExecutedCommandProperty, value); }
    }

    [Category("Messages and Commands")]
    public string SplashText
    {
        get { return (string)GetValue(SplashTextProperty); }
        set { SetValue(SplashTextProperty, value); }
    }

    [Category("Messages and Commands")]
    public string ReturnPrefix
    {
        get { return (string)GetValue(ReturnPrefixProperty); }
        set { SetValue(ReturnPrefixProperty, value); }
    }

    [Category("Messages and Commands")]
    [Description("The message shown when an invalid command is entered. Format: {command} is not a valid command.")]
    public string InvalidCommand
    {
        get { return (string)GetValue(InvalidCommandProperty); }
        set { SetValue(InvalidCommandProperty, value); }
    }

    [Category("Messages and Commands")]
    public List<Command> Commands
    {
        get { return (List<Command>)GetValue(CommandsProperty); }
        set { SetValue(CommandsProperty, value); }
    }

    [Category("Messages and Commands")]
    public string Delimiter
    {
        get { return (string)GetValue(DelimiterProperty); }
        set { SetValue(DelimiterProperty, value); }
    }

    #endregion Public Properties

    #region Private methods

    private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
    {
        // The tick handler is attached when the control is loaded, so Append calls made before
        // Loaded queue text but cannot animate it yet.
        timer.Elapsed -= T_Elapsed;
        timer.Elapsed += T_Elapsed;

        txtCommand.Focus();

        if (ShowSplash)
        {
            AppendLine(SplashText + Environment.NewLine);
        }

        // When hit testing is off, the log takes no mouse input, so the user cannot select text.
        txtLog.IsHitTestVisible = Selectable;

        // Hidden, rather than Collapsed, keeps the prompt row's space in the layout.
        CommandPanel.Visibility = (ShowPrompt ? Visibility.Visible : Visibility.Hidden);

        // Each built-in is added only if the list does not already hold it. The Commands default is a single list
        // held in the property metadata, so it is shared by every console that does not assign its
        // own list.
        if (!Commands.Any(x => x.CommandString == "cls")) Commands.Add(new Command { CommandString = "cls", CommandDescription = "Clears the console." });
        if (!Commands.Any(x => x.CommandString == "hcls")) Commands.Add(new Command { CommandString = "hcls", CommandDescription = "Clears the console." });
        if (!Commands.Any(x => x.CommandString == "?")) Commands.Add(new Command { CommandString = "?", CommandDescription = "Lists available commands." });
        if (!Commands.Any(x => x.CommandString == "help")) Commands.Add(new Command { CommandString = "help", CommandDescription = "Lists available commands." });
    }

    private void wpfConsole_GotFocus(object sender, RoutedEventArgs e)
    {
        txtCommand.Focus();
    }

    private void txtLog_MouseUp(object sender, MouseButtonEventArgs e)
    {
        txtCommand.Focus();
    }

    private void txtCommand_KeyUp(object sender, KeyEventArgs e)
    {
        // Tab recalls the last executed string. On first use lastCommand is still null.
        if (e.Key == Key.Tab)
        {
            txtCommand.Text = lastCommand;
            txtCommand.CaretIndex = txtCommand.Text.Length;
        }

        // Blank input is ignored for every key, including Enter.
        if (string.IsNullOrEmpty(txtCommand.Text) || string.IsNullOrWhiteSpace(txtCommand.Text))
        {
            return;
        }

        if (e.Key != Key.Enter)
        {
            return;
        }

        // Input is lower-cased here, so the built-in switch below only sees lower-case names from
        // typed input. Callers of ExecuteCommand(string) pass their text through unchanged.
        ExecuteCommand(txtCommand.Text.ToLower());
    }

    private void T_Elapsed(object sender, ElapsedEventArgs e)
    {

        // System.Timers.Timer raises Elapsed on a thread-pool thread, so all work on txtLog and
        // the shared fields is marshalled to the UI thread. Invoke blocks the timer thread until
        // the step finishes.
        Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
        {
            // Our animation engine will adjust the chars per check depending on the amount of messages we're trying to display.
            // This check ensures we're within our minimum and maximum display window.
            int charsPerCheck = (int)Math.Round((double)textToAdd.Length / 64, MidpointRounding.AwayFromZero);

            if (charsPerCheck < SpeedMin)
            {
                charsPerCheck = SpeedMin;
            }

            if (charsPerCheck > SpeedMax)
            {
                charsPerCheck = SpeedMax;
            }

            // Once the queue reaches ThresholdMax (400 by default), the whole remainder from loc
            // is written in one go.
            if (textToAdd.Length >= ThresholdMax)
            {
                // If our message is longer than ThresholdMax, we're going to set the text without animation to keep things flowing.
                RemovePromptMarker();
                txtLog.AppendText(textToAdd.Substring(loc, textToAdd.Length - loc));
                loc = textToAdd.Length;

                CompleteAnimation();
            }
            else
            {
                // Substring throws when fewer than charsPerCheck chars remain after loc, for
                // example 2 left with a step of 3. The catch writes that tail and ends the
                // animation.
                try {
                    // We do these operations to ensure that the caret is out of the way while we're animating and that the prompt stays at the end of the log.
                    RemovePromptMarker();
                    txtLog.AppendText(textToAdd.Substring(loc, charsPerCheck) + PromptCharacter);
                    promptShown = true;
                    // loc counts how many chars of textToAdd are already in the log. Text appended
                    // meanwhile is added to the end of textToAdd and is reached by later ticks.
                    loc += charsPerCheck;
                }
                catch(Exception)
                {
                    try
                    {
                        txtLog.AppendText(textToAdd.Substring(loc, textToAdd.Length - loc));
                        loc = textToAdd.Length;
                    }
                    catch(ArgumentOutOfRangeException) {}
                    finally
                    {
                        loc = textToAdd.Length;
                        CompleteAnimation();
                    }
                }
            }
            
            // This keeps loc within the queue so the equality check below can end the animation.
            if (loc > textToAdd.Length)
            {
                loc = textToAdd.Length;
            }

            txtLog.ScrollToEnd();

            if (loc == textToAdd.Length)
            {
                CompleteAnimation();
            }
        }));
    }

    /// <summary>
    /// This resets all animation state. It can run twice in one tick, which is harmless because
    /// every step sets a fixed value.
    /// </summary>
    private void CompleteAnimation()
    {
        // Final operations to ensure that the caret is out of the way while we're animating and that the prompt stays at the end of the log.
        RemovePromptMarker();

        textToAdd = string.Empty;
        timer.Stop();
        isAlreadyAnimating = false;
        loc = 0;
    }

    /// <summary>
    /// Removes the prompt marker that the animation left at the end of the log.
    /// </summary>
    private void RemovePromptMarker()
    {
        if (promptShown && txtLog.Text.EndsWith(PromptCharacter, StringComparison.Ordinal))
        {
            txtLog.Text = txtLog.Text.Substring(0, txtLog.Text.Length - PromptCharacter.Length);
        }

        promptShown = false;
    }

    #endregion Private methods

    #region Public Methods

    /// <summary>
    /// Calculates the maximum number of characters that can fit into one line of a TextBox.
    /// </summary>
    /// <param name="textBox">The TextBox control to calculate the maximum number of characters for.</param>
    /// <returns>The maximum number of characters that can fit into one line of the TextBox.</returns>
    public int CalculateMaxCharsPerLine(TextBox textBox)
    {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'SystemFonts.MessageFontFamily' is unsupported on: 'ios', 'maccatalyst', 'tvos'
        FormattedText formattedText = new("-", System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(textBox.FontFamily, textBox.FontStyle, textBox.FontWeight, textBox.FontStretch), textBox.FontSize, SystemColors.ControlTextBrush, VisualTreeHelper.GetDpi(textBox).PixelsPerDip);
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'SystemFonts.MessageFontFamily' is unsupported on: 'ios', 'maccatalyst', 'tvos'
        // This is the log width divided by the width of one "-" in the box's font. For example,
        // 600 px / 7 px gives 85. It returns 0 before layout, when ActualWidth is 0.
        return (int)(textBox.ActualWidth / formattedText.Width);
    }

    /// <summary>
    /// Appends a separator to the log.
    /// </summary>
    /// <param name="separator">The separator string to use.</param>
    /// <param name="count">The number of times to repeat the separator string.</param>
    public void AppendSeparator(string separator = "-", int count = 0)
    {
        if (count == 0)
        {
            // A count of 0 means "fill the line". One char is kept back so the separator does not
            // wrap.
            count = Math.Max(CalculateMaxCharsPerLine(txtLog) - 1, 0);
        }

        // A count below zero makes Enumerable.Repeat throw.
        string sep = string.Concat(Enumerable.Repeat(separator, count));
        AppendLine(sep, false);

    }
    /// <summary>
    /// Adds a new line to the log, pre-pended with the default return text.
    /// </summary>
    /// <param name="text">The text to output to the log.</param>
    /// <param name="isReturn">If true, prepends the return prefix.</param>
    public void AppendLine(string text, bool isReturn = false)
    {
        Append((isReturn ? ReturnPrefix : string.Empty) + text + Environment.NewLine);
    }

    /// <summary>
    /// Decides where to append the text. Used as a internal method.
    /// </summary>
    /// <param name="text">The text to append to the log.</param>
    public void Append(string text)
    {
        // Text is always queued first. With animation on and the console idle, the timer only
        // starts when the total queued length is strictly between ThresholdMin and ThresholdMax.
        // Otherwise the queued text is written at once.
        textToAdd += text;

        // If the animation is disabled...
        if (!AnimationEnabled)
        {
            // Any queued text not yet shown is written at once and the queue is emptied.
            string pending = textToAdd.Substring(loc);
            CompleteAnimation();
            AppendAllText(pending);
            return;
        }

        // If we're within the specified animation thresholds or already animating, start the auto-updater and continue with a small animation.
        if ((textToAdd.Length < ThresholdMax && textToAdd.Length > ThresholdMin && AnimationEnabled) || isAlreadyAnimating)
        {
            timer.AutoReset = true;
            isAlreadyAnimating = true;
            timer.Start();
        }
        else
        {
            AppendAllText(textToAdd);
        }
    }

    /// <summary>
    /// The final append method, this is where text actually gets appended to the TextBox.
    /// </summary>
    /// <param name="text">The text to append.</param>
    private void AppendAllText(string text)
    {
        timer.Stop();
        textToAdd = "";
        txtLog.AppendText(text);
        txtLog.ScrollToEnd();
    }

    /// <summary>
    /// Clears the log.
    /// </summary>
    /// <param name="NewText">If present, defines the new splash text shown after clearing the log.</param>
    public void Clear(string NewText = "")
    {
        // NewText that is null, empty or whitespace falls through to the splash rule.
        txtLog.Text = String.Empty;
        if (!string.IsNullOrEmpty(NewText))
        {
            if (!string.IsNullOrWhiteSpace(NewText))
            {
                AppendLine(NewText);
                return;
            }
        }
        if (ShowSplashOnClear)
        {
            // Unlike the Loaded splash, this uses Environment.NewLine as the trailing break.
            AppendLine(SplashText + Environment.NewLine);
        }
    }

    /// <summary>
    /// Executes a command manually. Used internally, can be used externally.
    /// </summary>
    /// <param name="command">The command to force-execute.</param>
    /// <param name="args">The arguments to send to the event handler</param>
    public void ExecuteCommand(Command command, string[]? args = null)
    {
        RaiseCommandExecutionEvent(new CommandExecutionArgs(command, args));
    }

    /// <summary>
    /// Executes a command based on an input string. Used internally for user input.
    /// </summary>
    /// <param name="CommandString">The string to execute.</param>
    /// <exception cref="Exception"></exception>
    public void ExecuteCommand(string CommandString)
    {
        string executedCommand = "";

        try
        {
            string guessCommand;
            lastCommand = CommandString;
            try
            {
                // The first space-separated word is the command name, whatever Delimiter is set
                // to.
                guessCommand = CommandString.Split(' ')[0];
            }
            catch (Exception)
            {
                guessCommand = CommandString;
            }

            executedCommand = CommandString;
            // Matching ignores case and surrounding spaces. If names are duplicated, First picks
            // the earliest entry in Commands.
            if (Commands.Any(x => x.CommandString.ToLower().Trim() == guessCommand.ToLower().Trim()))
            {
                if (ShowExecutedCommand)
                {
                    AppendLine(CommandString);
                }

                Command command = Commands.First(x => x.CommandString.ToLower().Trim() == guessCommand.ToLower().Trim());
                string[]? cmdArgs = null;
                if (CommandString.Contains(Delimiter))
                {
                    // The leading command word is removed before the rest is split on Delimiter.
                    // For example, "echo a b" gives ["a","b"].
                    cmdArgs = CommandString.Substring(guessCommand.Length).Trim().Split([Delimiter], StringSplitOptions.RemoveEmptyEntries);
                }
                // A "?" anywhere in the input, other than the "?" command itself, prints the command's
                // description instead of running it. For example, "cls ?" prints the description and
                // does not clear. The executed event is still raised.
                if (CommandString.Contains("?") && guessCommand != "?")
                {
                    AppendLine(ReturnPrefix + command.CommandDescription);
                }
                else
                {
                    if (command.ArgumentsRequired)
                    {
                        if (cmdArgs == null)
                        {
                            // This exception is caught below. It is either written to the log or
                            // passed to ExceptionRaised, depending on HandleExceptions.
                            throw new Exception(command.CommandString + " requires arguments.");
                        }
                    }

                    // The built-ins match case-sensitively on the raw first word.
                    switch (guessCommand)
                    {
                        case "?":
                        case "help":
                            // Write out command string and description for each command we have
                            StringBuilder sb = new();
                            
                            // Print commands marked as not private to user
                            foreach (var item in Commands.Where(command => command.IsPrivate == false))
                                sb.AppendLine($"{ReturnPrefix}{item.CommandString} – {item.CommandDescription}");
                            
                            Append(sb.ToString());
                            AppendSeparator("~");
                            break;
                        case "cls":
                        case "hcls":
                            Clear();
                            break;
                    }
                }

                // The host is notified for built-ins too, so the host also sees cls, help and ?
                // commands.
                RaiseCommandExecutionEvent(new CommandExecutionArgs(command, cmdArgs));
            }
            else
            {
                AppendLine("Unknown command \'" + CommandString + "\'. " + InvalidCommand, true);
            }
        }
        catch (Exception ex)
        {
            // Messages containing "In callback: " are rethrown, once through the dispatcher and
            // then to the caller, bypassing HandleExceptions.
            if (ex.Message.Contains("In callback: "))
            {
                Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { throw new Exception(ex.Message); }));
                throw new Exception(ex.Message);
            }
            else if (HandleExceptions)
            {
                AppendLine(ex.Message, true);
            }
            else
            {
                RaiseExceptionRaisedEvent(ex);
            }
        }
        finally
        {
            // The input box is cleared even when the command failed or was unknown.
            txtCommand.Text = "";

            // "menu" deliberately escapes as an exception after cleanup. This happens whether or
            // not "menu" is a registered command.
            if (executedCommand == "menu")
            {
                throw new Exception("Executed 'Menu' command.");
            }
        }
    }

    #endregion Public Methods

    #region Event Helpers

    /// <summary>
    /// Invokes the CommandExecutionEvent with the given args.
    /// </summary>
    /// <param name="args">The command executed</param>
    private void RaiseCommandExecutionEvent(CommandExecutionArgs args)
    {
        // With no subscribers the command is silently dropped.
        if (CommandExecuted == null)
        {
            return;
        }

        CommandExecuted(this, args);
    }

    /// <summary>
    /// Invokes the ExceptionRaisedEvent with the given exception.
    /// </summary>
    /// <param name="e">The exception raised</param>
    private void RaiseExceptionRaisedEvent(Exception e)
    {
        if (ExceptionRaised == null)
        {
            return;
        }

        ExceptionRaised(this, e);
    }

    #endregion Event Helpers

    #region Dependency Properties

    public static readonly DependencyProperty AnimationEnabledProperty =
        DependencyProperty.Register(nameof(AnimationEnabled), typeof(bool), typeof(wpfConsole), new PropertyMetadata(true));
    public static readonly DependencyProperty SpeedMinProperty =
        DependencyProperty.Register(nameof(SpeedMin), typeof(int), typeof(wpfConsole), new PropertyMetadata(3));
    public static readonly DependencyProperty SpeedMaxProperty =
        DependencyProperty.Register(nameof(SpeedMax), typeof(int), typeof(wpfConsole), new PropertyMetadata(15));
    public static readonly DependencyProperty ThresholdMinProperty =
        DependencyProperty.Register(nameof(ThresholdMin), typeof(int), typeof(wpfConsole), new PropertyMetadata(4));
    public static readonly DependencyProperty ThresholdMaxProperty =
        DependencyProperty.Register(nameof(ThresholdMax), typeof(int), typeof(wpfConsole), new PropertyMetadata(400));
    public static readonly DependencyProperty PromptCharacterProperty =
        DependencyProperty.Register(nameof(PromptCharacter), typeof(string), typeof(wpfConsole), new PropertyMetadata(">"));
    public static readonly DependencyProperty PromptTextProperty =
        DependencyProperty.Register(nameof(PromptText), typeof(string), typeof(wpfConsole), new PropertyMetadata(">"));
    public static readonly DependencyProperty ShowPromptProperty =
        DependencyProperty.Register(nameof(ShowPrompt), typeof(bool), typeof(wpfConsole), new PropertyMetadata(true));
    public static readonly DependencyProperty SelectableProperty =
        DependencyProperty.Register(nameof(Selectable), typeof(bool), typeof(wpfConsole), new PropertyMetadata(false));
    public static readonly DependencyProperty ShowSplashOnClearProperty =
        DependencyProperty.Register(nameof(ShowSplashOnClear), typeof(bool), typeof(wpfConsole), new PropertyMetadata(true));
    public static readonly DependencyProperty ShowSplashProperty =
        DependencyProperty.Register(nameof(ShowSplash), typeof(bool), typeof(wpfConsole), new PropertyMetadata(true));
    public static readonly DependencyProperty HandleExceptionsProperty =
        DependencyProperty.Register(nameof(HandleExceptions), typeof(bool), typeof(wpfConsole), new PropertyMetadata(true));
    public static readonly DependencyProperty ShowExecutedCommandProperty =
        DependencyProperty.Register(nameof(ShowExecutedCommand), typeof(bool), typeof(wpfConsole), new PropertyMetadata(true));
    public static readonly DependencyProperty SplashTextProperty =
        DependencyProperty.Register(nameof(SplashText), typeof(string), typeof(wpfConsole), new PropertyMetadata("Gaea " + App.GaeaVersion + Environment.NewLine + "Â© " + DateTime.Now.Year + " DalsaTec, LLC." + Environment.NewLine));
    public static readonly DependencyProperty ReturnPrefixProperty =
        DependencyProperty.Register(nameof(ReturnPrefix), typeof(string), typeof(wpfConsole), new PropertyMetadata("$ "));
    public static readonly DependencyProperty InvalidCommandProperty =
        DependencyProperty.Register(nameof(InvalidCommand), typeof(string), typeof(wpfConsole), new PropertyMetadata("Type \"?\" for help."));
    /// <summary>
    /// This default list instance is shared across all controls that do not set Commands.
    /// </summary>
    public static readonly DependencyProperty CommandsProperty =
        DependencyProperty.Register(nameof(Commands), typeof(List<Command>), typeof(wpfConsole), new PropertyMetadata(new List<Command>()));
    public static readonly DependencyProperty DelimiterProperty =
        DependencyProperty.Register(nameof(Delimiter), typeof(string), typeof(wpfConsole), new PropertyMetadata(" "));

    #endregion Dependency Properties
}
