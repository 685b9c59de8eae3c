// Stand-in for Microsoft.Xaml.Behaviors (not served): behaviors attached to elements through Interaction.Behaviors.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/xaml/behaviors", "Microsoft.Xaml.Behaviors")]
[assembly: XmlnsPrefix("http://schemas.microsoft.com/xaml/behaviors", "b")]

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>A piece of reusable logic attached to one element.</summary>
    public abstract class Behavior : DependencyObject
    {
        readonly Type associatedType;
        protected Behavior(Type associatedType) { this.associatedType = associatedType; }

        public DependencyObject AssociatedObject { get; private set; }

        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject == AssociatedObject) return;
            if (AssociatedObject != null) throw new InvalidOperationException("A behavior can be attached to one element only.");
            if (dependencyObject != null && !associatedType.IsInstanceOfType(dependencyObject))
                throw new InvalidOperationException($"{GetType().Name} attaches to {associatedType.Name} only.");
            AssociatedObject = dependencyObject;
            if (dependencyObject != null) OnAttached();
        }

        public void Detach()
        {
            if (AssociatedObject == null) return;
            OnDetaching();
            AssociatedObject = null;
        }

        protected virtual void OnAttached() { }
        protected virtual void OnDetaching() { }
    }

    /// <summary>A behavior for elements of type T.</summary>
    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected Behavior() : base(typeof(T)) { }
        public new T AssociatedObject => (T)base.AssociatedObject;
    }

    /// <summary>The behaviors of one element; items are attached as they are added.</summary>
    public sealed class BehaviorCollection : ObservableCollection<Behavior>
    {
        public DependencyObject AssociatedObject { get; private set; }

        internal void Attach(DependencyObject owner)
        {
            AssociatedObject = owner;
            foreach (var b in this) b.Attach(owner);
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (AssociatedObject != null)
            {
                if (e.OldItems != null) foreach (Behavior b in e.OldItems) b.Detach();
                if (e.NewItems != null) foreach (Behavior b in e.NewItems) b.Attach(AssociatedObject);
            }
            base.OnCollectionChanged(e);
        }

        protected override void ClearItems()
        {
            foreach (var b in this) b.Detach();
            base.ClearItems();
        }
    }

    /// <summary>Holds the attached behavior collection of each element.</summary>
    public static class Interaction
    {
        // Registered under another name so XAML adds to the collection through GetBehaviors.
        static readonly DependencyProperty BehaviorsProperty =
            DependencyProperty.RegisterAttached("ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction));

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            var behaviors = (BehaviorCollection)obj.GetValue(BehaviorsProperty);
            if (behaviors == null)
            {
                behaviors = new BehaviorCollection();
                obj.SetValue(BehaviorsProperty, behaviors);
                behaviors.Attach(obj);
            }
            return behaviors;
        }
    }
}
