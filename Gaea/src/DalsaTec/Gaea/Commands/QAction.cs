using System;

namespace DalsaTec.Gaea.Commands;

public sealed class QAction
{
   public string Id { get; init; }
   public string Title { get; init; }
   public string Description { get; init; } = "";
   public string Category { get; init; } = "";
   public string Icon { get; init; }
   public QShortcut Shortcut { get; init; }
   public Delegate Handler { get; init; }

   /// <summary>
   /// Optional typed state getter set via <see cref="ActionBuilder.State{T}"/>.
   /// Allows checking Enabled/Checked/etc context per action.
   /// </summary>
   public Delegate StateGetter { get; init; }

   /// <summary>
   /// Reads the typed state, if a getter was attached via State&lt;T&gt;.
   /// </summary>
   public bool TryGetState<T>(out T value)
   {
      // Returns false both when no getter is set and when T differs from the registered type.
      if (StateGetter is Func<T> getter)
      {
         value = getter();
         return true;
      }

      value = default;
      return false;
   }

   public override string ToString()
   {
      return Title;
   }
}
