/*
 * Holds the graph's selection model. All lists every selected element in the order added, Nodes,
 * Connections and Groups mirror it by type, and Current names the focus element. Select, Add,
 * Remove, Toggle and Clear keep these lists and each element's IsSelected flag in step. They raise
 * SelectionChanged unless O.AreEventsDisabled is true. Clear raises nothing by default, so Select,
 * which clears and then adds, notifies once.
 */
using System.Linq;

namespace DalsaTec.Gaea.Controls.Interactions
{
    internal class Selection
    {
        public delegate void SelectionChangedHandler(object sender);

        /// <summary>
        /// The focus element of the selection. Add prefers the last non-connection, so in a mixed
        /// selection it is not a connection.
        /// </summary>
        public Element Current
        {
            get;
            set;
        }

        public List<Element> All
        {
            get;
            set;
        } = new List<Element>();

        /// <summary>
        /// Filled only by GetMoveables; other changes to All do not update it.
        /// </summary>
        public Element[] Moveable
        {
            get;
            set;
        } = [];

        public List<NodeElement> Nodes
        {
            get;
            set;
        } = new List<NodeElement>();

        public List<ConnectionElement> Connections
        {
            get;
            set;
        } = new List<ConnectionElement>();

        public List<GroupElement> Groups
        {
            get;
            set;
        } = new List<GroupElement>();

        public SelectionType SelectionType
        {
            get
            {
                if (All.Count == 0)
                {
                    return SelectionType.None;
                }

                return All.Count == 1 ? SelectionType.Single : SelectionType.Multiple;
            }
        }

        public bool IsNone => this.SelectionType == SelectionType.None;
        public bool IsSingle => this.SelectionType == SelectionType.Single;
        public bool IsMultiple => this.SelectionType == SelectionType.Multiple;

        /// <summary>
        /// True when every selected element is exactly a NodeElement or a ConnectionElement. The
        /// GetType comparison excludes subclasses, and an empty selection gives false.
        /// </summary>
        public bool AllNodes
        {
            get
            {
                if (All.Count > 0)
                {
                    return All.All(x => ((object)x).GetType() == typeof(NodeElement) || ((object)x).GetType() == typeof(ConnectionElement));
                }

                return false;
            }
        }

        public int NodeCount => O.Graph.Selection.Nodes.Count;

        public bool IsConnectionSelected
        {
            get
            {
                return (All.Count == 1 && All[0] is ConnectionElement);
            }
        }

        public bool AllConnections
        {
            get
            {
                if (All.Count > 0)
                {
                    return All.All(x => ((object)x).GetType() == typeof(ConnectionElement));
                }

                return false;
            }
        }

        /// <summary>
        /// Both this and IsStackSelected require exactly one selected GroupElement and split on its
        /// Group.IsStack flag, so at most one of them is true.
        /// </summary>
        public bool IsGroupSelected
        {
            get
            {
                if (All.Count == 1)
                {
                    if (All[0] is GroupElement group)
                    {
                        return !group.Group.IsStack;
                    }
                }

                return false;
            }
        }

        public bool IsStackSelected
        {
            get
            {
                if (All.Count == 1)
                {
                    if (All[0] is GroupElement group)
                    {
                        return group.Group.IsStack;
                    }
                }

                return false;
            }
        }

        public event SelectionChangedHandler SelectionChanged;

        /// <summary>
        /// The event is skipped only when a single element is selected, Current equals
        /// O.Graph.PreviousElement, and Current is the node whose Id matches
        /// ProjectSession.FocusedNodeId; every other case invokes it.
        /// </summary>
        protected virtual void RaiseSelectionChanged()
        {
            if (All.Count == 1 && O.Graph.PreviousElement != null && Current != null && O.Graph.PreviousElement == Current)
            {
                if (Current is NodeElement node && node.Node.Id == ProjectSession.FocusedNodeId)
                {
                    return;
                }
            }

            SelectionChanged?.Invoke(this);
        }

        /// <summary>
        /// Lets callers raise the event after direct changes while still honoring the
        /// events-disabled flag.
        /// </summary>
        internal void NotifySelectionChanged()
        {
            if (O.AreEventsDisabled == false)
            {
                RaiseSelectionChanged();
            }
        }

        public void Select(params Element[] elements)
        {
            Clear();
            Add(elements);
        }

        public void Add(params Element[] elements)
        {
            this.All.AddRange(elements);
            foreach (var element in elements)
            {
                if (element is NodeElement node)
                {
                    this.Nodes.Add(node);
                }
                else if (element is ConnectionElement connection)
                {
                    this.Connections.Add(connection);
                }
                else if (element is GroupElement group)
                {
                    this.Groups.Add(group);
                }

                element.IsSelected = true;
            }

            // Current becomes the last added connection only when everything selected is a
            // connection; otherwise it is the last non-connection. Add(nodeA, wire1) makes nodeA
            // current. With All empty, the second branch runs and Current becomes null.
            if (All.Count > 0 && All.All(x => x is ConnectionElement))
            {
                Current = All.LastOrDefault();
            }
            else
            {
                Current = All.LastOrDefault(x => x is not ConnectionElement);
            }

            if (O.AreEventsDisabled == false)
            {
                RaiseSelectionChanged();
            }
        }

        public void Remove(Element element, bool raiseEvent=true)
        {
            if (element == null)
            {
                return;
            }

            // Recorded before removal, so a new Current is chosen only when the removed element
            // was current.
            bool wasCurrent = Current == element;

            element.IsSelected = false;
            this.All.Remove(element);

            if (element is NodeElement node)
            {
                this.Nodes.Remove(node);
            }
            else if (element is ConnectionElement connection)
            {
                this.Connections.Remove(connection);
            }
            else if (element is GroupElement group)
            {
                this.Groups.Remove(group);
            }

            // Clear tracking reference if this element was removed
            if (O.Graph?.PreviousElement == element)
            {
                O.Graph.PreviousElement = null;
            }

            if (wasCurrent)
            {
                // The replacement prefers the last non-connection and falls back to the last
                // element, or null when nothing is left.
                Current = All.LastOrDefault(x => x is not ConnectionElement) ?? All.LastOrDefault();
            }

            if (raiseEvent && O.AreEventsDisabled == false)
            {
                RaiseSelectionChanged();
            }
        }

        /// <summary>
        /// By default no event is raised, so callers can clear and refill with one notification.
        /// With clearCurrent false, Current is kept.
        /// </summary>
        public void Clear(bool raiseEvent=false, bool clearCurrent=true)
        {
            // Flags are cleared before the lists are emptied, since afterwards the elements can no
            // longer be reached from here.
            All.ForEach(x =>
            {
                x.IsSelected = false;
            });

            All.Clear();
            this.Nodes.Clear();
            this.Connections.Clear();
            this.Groups.Clear();

            // Clear canvas visual selection
            if (O.Graph != null)
            {
                O.Graph.ClearAllSelection();
            }

            if (clearCurrent)
            {
                Current = null;
            }

            if (raiseEvent && O.AreEventsDisabled == false)
            {
                RaiseSelectionChanged();
            }
        }

        /// <summary>
        /// Copies All, in selection order, into Moveable and returns that same array. Every element
        /// type is included, and OfType also drops null entries.
        /// </summary>
        public Element[] GetMoveables()
        {
            Moveable = All.OfType<Element>().ToArray();
            return Moveable;
        }

        /// <summary>
        /// Behaves exactly as Toggle.
        /// </summary>
        public void ShiftSelect(Element element)
        {
            Toggle(element);
        }

        /// <summary>
        /// Removes an element that is selected, or otherwise adds it through Add. On removal,
        /// Current moves to the first remaining element, unlike Remove, which prefers the last
        /// non-connection. Both paths raise SelectionChanged when events are enabled.
        /// </summary>
        public void Toggle(Element element)
        {
            if (All.Contains(element))
            {
                element.IsSelected = false;
                All.Remove(element);

                if (element is NodeElement node)
                {
                    this.Nodes.Remove(node);
                }
                else if (element is ConnectionElement connection)
                {
                    this.Connections.Remove(connection);
                }
                else if (element is GroupElement group)
                {
                    this.Groups.Remove(group);
                }

                if (Current == element)
                {
                    Current = All.FirstOrDefault();
                }

                if (O.AreEventsDisabled == false)
                {
                    RaiseSelectionChanged();
                }
            }
            else
            {
                Add(element);
            }
        }
    }
}
