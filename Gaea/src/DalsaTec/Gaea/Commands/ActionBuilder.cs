/*
 * Collects an action's settings through chained setters, each returning the same builder. Build
 * then turns them into a QAction and adds it to the registry. The implicit conversion calls Build,
 * so assigning a builder to a QAction registers it.
 */
using System;

namespace DalsaTec.Gaea.Commands;

public sealed class ActionBuilder
{
   private readonly ActionRegistry registry;
   private readonly string id;
   private readonly Delegate handler;
   private string title;
   private string description = "";
   private string category = "";
   private QShortcut shortcut;
   private Delegate stateGetter;

   internal ActionBuilder(ActionRegistry registry, string id, Delegate handler)
   {
      this.registry = registry;
      this.id = id;
      this.handler = handler;
      // Title falls back to the id, so an action built without calling Title still has a readable
      // title.
      title = id;
   }

   public ActionBuilder Title(string value)
   {
      title = value;
      return this;
   }

   public ActionBuilder Description(string value)
   {
      description = value;
      return this;
   }

   public ActionBuilder Category(string value)
   {
      category = value;
      return this;
   }

   /// <summary>
   /// Attaches a typed state getter so callers can check whether the action
   /// is enabled/disabled in the current context, e.g. <c>action.TryGetState&lt;bool&gt;()</c>.
   /// </summary>
   public ActionBuilder State<T>(Func<T> getter)
   {
      // Kept as an untyped Delegate; QAction.TryGetState<T> returns true only when asked for this
      // same T.
      stateGetter = getter;
      return this;
   }

   public ActionBuilder Shortcut(string gesture)
   {
      // A later Shortcut call replaces the earlier one.
      shortcut = QShortcutParser.Parse(gesture);
      return this;
   }

   public ActionBuilder Shortcut(System.Windows.Input.Key key,
      System.Windows.Input.ModifierKeys modifiers = System.Windows.Input.ModifierKeys.None)
   {
      shortcut = new QShortcut(key, modifiers);
      return this;
   }

   public QAction Build()
   {
      // Icon comes from the id with dots swapped for hyphens, so "file.open" gives "file-open".
      var action = new QAction
      {
         Id = id,
         Title = title,
         Description = description,
         Category = category,
         Icon = id.Replace(".", "-"),
         Shortcut = shortcut,
         Handler = handler,
         StateGetter = stateGetter
      };

      // Each Build call registers a new QAction, so building twice adds two actions with the same
      // id.
      registry.Add(action);
      return action;
   }

   public static implicit operator QAction(ActionBuilder builder) => builder.Build();
}
