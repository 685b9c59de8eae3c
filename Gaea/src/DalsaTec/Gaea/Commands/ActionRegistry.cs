/*
 * Keeps a case-insensitive table of named actions and runs them by id, by keyboard shortcut or
 * from a text search. The Register overloads do not store anything: they hand the registry, id and
 * handler to an ActionBuilder, and Add is the only method here that puts an action into the table
 * and raises ActionRegistered. Every Execute path goes through ExecuteCore, which looks up the
 * action and converts each argument to the handler's parameter type. It then invokes the delegate
 * by reflection and raises ActionExecuted. Search ranks actions by a weighted match over id,
 * title, category and description.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Input;

namespace DalsaTec.Gaea.Commands;

public sealed class ActionRegistry
{
   public delegate void ActionExecutedHandler(QAction action);

   /// <summary>
   /// Ids are case-insensitive: "File.Open" and "file.open" count as duplicates.
   /// </summary>
   private readonly Dictionary<string, QAction> actions = new(StringComparer.OrdinalIgnoreCase);

   /// <summary>
   /// This is the dictionary's live value collection, so it reflects actions added later without a
   /// new call.
   /// </summary>
   public IReadOnlyCollection<QAction> All => actions.Values;

   public event EventHandler<QAction> ActionRegistered;
   public event ActionExecutedHandler ActionExecuted;

   /// <summary>
   /// Each overload only creates a builder. The action enters the table later, through Add.
   /// </summary>
   public ActionBuilder Register(string id, Action handler) =>
      new(this, id, handler);

   public ActionBuilder Register<T>(string id, Action<T> handler) =>
      new(this, id, handler);

   public ActionBuilder Register<T1, T2>(string id, Action<T1, T2> handler) =>
      new(this, id, handler);

   public ActionBuilder Register<T1, T2, T3>(string id, Action<T1, T2, T3> handler) =>
      new(this, id, handler);

   internal void Add(QAction action)
   {
      // The empty-id check runs before the duplicate check, so a blank id reports
      // ArgumentException rather than a lookup failure.
      if (string.IsNullOrWhiteSpace(action.Id))
      {
         throw new ArgumentException("Action id cannot be empty.");
      }

      if (actions.ContainsKey(action.Id))
      {
         throw new InvalidOperationException($"Action '{action.Id}' is already registered.");
      }

      actions.Add(action.Id, action);
      // The event fires only after the action is stored, so subscribers can already Get it by id.
      ActionRegistered?.Invoke(this, action);
   }

   public bool Contains(string id) => actions.ContainsKey(id);

   public QAction Get(string id)
   {
      if (!actions.TryGetValue(id, out var action))
      {
         throw new KeyNotFoundException($"Action '{id}' was not found.");
      }

      return action;
   }

   public bool TryGet(string id, out QAction action) => actions.TryGetValue(id, out action);

   /// <summary>
   /// The typed overloads box their arguments into an array in call order, and the no-argument form
   /// passes an empty array.
   /// </summary>
   public bool Execute(string id) =>
      ExecuteCore(id, Array.Empty<object>());

   public bool Execute<T>(string id, T arg) =>
      ExecuteCore(id, new object[] { arg });

   public bool Execute<T1, T2>(string id, T1 arg1, T2 arg2) =>
      ExecuteCore(id, new object[] { arg1, arg2 });

   public bool Execute<T1, T2, T3>(string id, T1 arg1, T2 arg2, T3 arg3) =>
      ExecuteCore(id, new object[] { arg1, arg2, arg3 });

   public bool ExecuteRaw(string id, params object[] args) =>
      ExecuteCore(id, args);

   private bool ExecuteCore(string id, object[] args)
   {
      // An unknown id throws KeyNotFoundException instead of returning false; the true/false
      // result only ever comes back as true.
      var action = Get(id);

      try
      {
         action.Handler.DynamicInvoke(CoerceArguments(action.Handler, args));
         // The event is raised only when the handler returns normally; a throwing handler skips
         // it.
         RaiseActionExecuted(action);
         return true;
      }
      catch (TargetInvocationException exception)
         when (exception.InnerException != null)
      {
         // Rethrows the handler's own exception so callers see it instead of the reflection
         // wrapper, keeping its original stack trace.
         ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
         // Never reached, because Throw always throws; it only gives the catch block an ending the
         // compiler accepts.
         throw;
      }
   }

   private static object[] CoerceArguments(Delegate handler, object[] args)
   {
      // Parameters come from the delegate's target method. For example, an Action<int> called with
      // ["5"] has one parameter and one argument, so "5" is coerced to the int 5.
      ParameterInfo[] parameters = handler.Method.GetParameters();
      if (parameters.Length != args.Length)
      {
         // A handler without parameters runs without them: a toggle button bound to a plain
         // action (the engine toggle) hands over its checked state too. Any other mismatch passes
         // through untouched and DynamicInvoke reports it.
         return parameters.Length == 0 ? [] : args;
      }

      var coerced = new object[args.Length];
      for (int i = 0; i < args.Length; i++)
      {
         coerced[i] = CoerceArgument(args[i], parameters[i].ParameterType);
      }

      return coerced;
   }

   /// <summary>
   /// Converts a caller-supplied argument (often a string) to the handler's
   /// parameter type. Already-assignable values pass through unchanged;
   /// enums, booleans and other types use their normal conversion.
   /// </summary>
   private static object CoerceArgument(object value, Type targetType)
   {
      if (value is null)
      {
         return null;
      }

      // A Nullable target is unwrapped, so for int? the text "7" converts as an int.
      Type underlying = Nullable.GetUnderlyingType(targetType) ?? targetType;
      if (underlying.IsInstanceOfType(value))
      {
         return value;
      }

      if (underlying.IsEnum)
      {
         // String enum names parse case-insensitively; an unknown name throws ArgumentException.
         return value is string text ? Enum.Parse(underlying, text, ignoreCase: true) : Enum.ToObject(underlying, value);
      }

      // For a bool target, "True" or "false" parse directly and "1" or "0" go through the integer
      // check. Other strings fall through to the type converter.
      if (underlying == typeof(bool) && value is string boolText)
      {
         if (bool.TryParse(boolText, out bool parsedBool))
         {
            return parsedBool;
         }

         // Lets "1" and "0" act as booleans; any nonzero integer is true.
         if (int.TryParse(boolText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedInt))
         {
            return parsedInt != 0;
         }
      }

      // The invariant culture makes "1.5" convert to 1.5 whatever the user's locale is.
      var converter = TypeDescriptor.GetConverter(underlying);
      if (converter.CanConvertFrom(value.GetType()))
      {
         return converter.ConvertFrom(null, CultureInfo.InvariantCulture, value);
      }

      // Values that cannot convert are passed as-is and fail in DynamicInvoke.
      return value is IConvertible
         ? Convert.ChangeType(value, underlying, CultureInfo.InvariantCulture)
         : value;
   }

   /// <summary>
   /// Blank text lists actions by category and then title. Other text keeps only scores above zero,
   /// highest first, with ties broken by title, and at most maxResults are returned.
   /// </summary>
   public IEnumerable<QAction> Search(string text, int maxResults = 50)
   {
      if (string.IsNullOrWhiteSpace(text))
      {
         return actions.Values
             .OrderBy(x => x.Category)
             .ThenBy(x => x.Title)
             .Take(maxResults);
      }

      text = text.Trim();

      return actions.Values
          .Select(x => new
          {
             Action = x,
             Score = Score(x, text)
          })
          .Where(x => x.Score > 0)
          .OrderByDescending(x => x.Score)
          .ThenBy(x => x.Action.Title)
          .Take(maxResults)
          .Select(x => x.Action);
   }

   public IEnumerable<QAction> ByCategory(string category)
   {
      // Null categories match only a null category argument.
      return actions.Values
          .Where(x => string.Equals(x.Category, category, StringComparison.OrdinalIgnoreCase))
          .OrderBy(x => x.Title);
   }

   /// <summary>
   /// When several actions share a shortcut, the one whose title sorts first wins.
   /// </summary>
   public QAction FindShortcut(Key key, ModifierKeys modifiers)
   {
      return actions.Values
          .Where(x => !x.Shortcut.IsEmpty)
          .Where(x => x.Shortcut.Matches(key, modifiers))
          .OrderBy(x => x.Title)
          .FirstOrDefault();
   }

   /// <summary>
   /// False means only that no shortcut matched; exceptions from the handler still propagate
   /// through Execute.
   /// </summary>
   public bool ExecuteShortcut(Key key, ModifierKeys modifiers)
   {
      var action = FindShortcut(key, modifiers);
      if (action == null)
      {
         return false;
      }

      return Execute(action.Id);
   }

   /// <summary>
   /// Example: id "File.Open", title "Open File" and text "open". The id contains the text (100)
   /// and the title starts with it (500), so the score is 600 before category and description are
   /// checked.
   /// </summary>
   private static int Score(QAction action, string text)
   {
      int score = 0;

      // Only the best tier in each chain counts, so an exact id match scores 1000, not 1500.
      if (EqualsText(action.Id, text)) score += 1000;
      else if (StartsWithText(action.Id, text)) score += 400;
      else if (ContainsText(action.Id, text)) score += 100;

      if (EqualsText(action.Title, text)) score += 900;
      else if (StartsWithText(action.Title, text)) score += 500;
      else if (ContainsText(action.Title, text)) score += 250;

      if (ContainsText(action.Category, text)) score += 75;
      if (ContainsText(action.Description, text)) score += 50;

      return score;
   }

   /// <summary>
   /// A null value never equals non-null text. StartsWithText and ContainsText treat a null value
   /// as no match.
   /// </summary>
   private static bool EqualsText(string value, string text)
   {
      return string.Equals(value, text, StringComparison.OrdinalIgnoreCase);
   }

   private static bool StartsWithText(string value, string text)
   {
      return !string.IsNullOrEmpty(value) &&
             value.StartsWith(text, StringComparison.OrdinalIgnoreCase);
   }

   private static bool ContainsText(string value, string text)
   {
      return !string.IsNullOrEmpty(value) &&
             value.Contains(text, StringComparison.OrdinalIgnoreCase);
   }

   private void RaiseActionExecuted(QAction action)
   {
      ActionExecuted?.Invoke(action);
   }
}
