/*
 * Supplies the small helper objects that `GraphBase` code uses as LINQ predicates and callbacks.
 * Each object carries the values a query needs (a layer, port, node visual, GUID list or
 * dictionary) in public fields, which must be set before its methods run. Its methods test layers,
 * ports, node visuals, diagram connections or resources against those values. Some predicates
 * build and cache their own inner delegate for nested `Any` queries, and a few hold a reference to
 * another helper to read its layer. Every method hands any exception, with its own state and
 * argument, to `A.VQ` and then rethrows with `throw;`, which keeps the original stack trace for
 * callers.
 */
using System.Linq;

namespace Gaea.UI.Graph {
public partial class GraphBase : Telerik.Windows.Controls.RadDiagram
{
    private sealed partial class dp
    {
        /// <summary>
        /// Matches a menu item to the graph holding `portal`'s node visual by comparing the item's
        /// `Tag` text with that visual's graph index as a string; a `Tag` of int 2 or string "2"
        /// both match index 2. A null `Tag` throws before the index is read, so the logged
        /// `graphIndex` is still 0.
        /// </summary>
        internal bool coa(System.Windows.Controls.MenuItem m)
        {
            int graphIndex = default;
            try
            {
                var tag = m.Tag.ToString();
                graphIndex = AttachedProperties.GetGraphIndex(cny.GetNodeVisual(portal));
                return tag == graphIndex.ToString();
            }
            catch (System.Exception ex)
            {
                A.VQ.S(ex, this, m, graphIndex);
                throw;
            }
        }
    }
    /// <summary>
    /// Holds a position and a graph so that node visuals and layer ports can be tested against
    /// them; `cob` must be set before `coe` or `cof` runs.
    /// </summary>
    private sealed class dq
    {
        public System.Windows.Point horPos;
        public GraphBase cob;
        /// <summary>
        /// Uses an exact type test, so a subclass of `NodeVisual` returns false even at the same
        /// spot, and a null item throws. Position equality is exact, so a node only 0.5 units off
        /// `horPos` does not match.
        /// </summary>
        internal bool cod(object nv)
        {
            try
            {
                if (nv.GetType() == typeof(Gaea.UI.Graph.Internal.NodeVisual))
                    return ((Gaea.UI.Graph.Internal.NodeVisual)nv).Position == horPos;
                else
                    return false;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, nv);
                throw;
            }
        }
        public System.Func<Gaea.Engine.Core.Node.Port, bool> coc;
        /// <summary>
        /// Asks whether any port of the layer comes from the layer behind `cob._fromShape`. The
        /// `cof` delegate is built on the first call and kept in `coc`, so later calls reuse it;
        /// `created` is non-null only on the call that built it, and only then is it logged.
        /// </summary>
        internal bool coe(Gaea.Engine.Core.Layer.LayerBase nvi)
        {
            System.Func<Gaea.Engine.Core.Node.Port, bool> created = default;
            try
            {
                return nvi.Ports.Any(coc ?? (coc = created = new System.Func<Gaea.Engine.Core.Node.Port, bool>(cof)));
            }
            catch (System.Exception ex)
            {
                A.VQ.S(ex, this, nvi, created);
                throw;
            }
        }
        /// <summary>
        /// `GetLayer()` is called again for every port tested. If `_fromShape` is not a
        /// `NodeVisual`, the `as` cast yields null and the call throws.
        /// </summary>
        internal bool cof(Gaea.Engine.Core.Node.Port po)
        {
            try
            {
                return po.SourceLayer == (cob._fromShape as Gaea.UI.Graph.Internal.NodeVisual).GetLayer().Id;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, po);
                throw;
            }
        }
    }
    /// <summary>
    /// Matches a layer by the GUID in the first entry of `s`.
    /// </summary>
    private sealed class dr
    {
        public string[] s;
        internal bool cog(Gaea.Engine.Core.Layer.LayerBase l)
        {
            try
            {
                // The GUID text is parsed again on every call. An empty `s` throws
                // `IndexOutOfRangeException`, and text that is not a GUID throws
                // `FormatException`; both are logged and rethrown.
                return l.Id == System.Guid.Parse(s[0]);
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, l);
                throw;
            }
        }
    }
    /// <summary>
    /// Tests whether a port's source layer is shown by any node visual in `ss`.
    /// </summary>
    private sealed class ds
    {
        public System.Collections.Generic.IEnumerable<Gaea.UI.Graph.Internal.NodeVisual> ss;
        internal bool coi(Gaea.Engine.Core.Node.Port p)
        {
            try
            {
                // A fresh `dw` is filled for each port so that `coo` compares shapes against this
                // port only. `ss` is enumerated again for each port, so a deferred query behind it
                // runs again each time.
                GraphBase.dw closure = default;
                closure = new GraphBase.dw();
                closure.p = p;
                return ss.Any(closure.coo);
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, p);
                throw;
            }
        }
        public System.Func<Gaea.Engine.Core.Node.Port, bool> coh;
    }
    /// <summary>
    /// Same test as `dr`: a layer matches when its Id equals the GUID parsed from `s[0]`, and the
    /// text is parsed on every call.
    /// </summary>
    private sealed class dt
    {
        public string[] s;
        internal bool coj(Gaea.Engine.Core.Layer.LayerBase l)
        {
            try
            {
                return l.Id == System.Guid.Parse(s[0]);
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, l);
                throw;
            }
        }
    }
    /// <summary>
    /// Picks out node visuals by the GUIDs in the first two entries of `s`. `cok` uses `s[0]` and
    /// `col` uses `s[1]`, so `s` needs at least two entries before `col` is called.
    /// </summary>
    private sealed class du
    {
        public string[] s;
        internal bool cok(Gaea.UI.Graph.Internal.NodeVisual shape)
        {
            try
            {
                return shape.NGuid == System.Guid.Parse(s[0]);
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, shape);
                throw;
            }
        }
        internal bool col(Gaea.UI.Graph.Internal.NodeVisual shape)
        {
            try
            {
                return shape.NGuid == System.Guid.Parse(s[1]);
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, shape);
                throw;
            }
        }
    }
    /// <summary>
    /// Keeps connections whose target is not `node`.
    /// </summary>
    private sealed class dv
    {
        public Gaea.UI.Graph.Internal.NodeVisual node;
        internal bool com(Telerik.Windows.Diagrams.Core.IConnection c)
        {
            try
            {
                // `Object.Equals` accepts a null target, so a connection with no target counts as
                // not ending at `node` and is kept, unless `node` is also null.
                return !System.Object.Equals(c.Target, node);
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, c);
                throw;
            }
        }
    }
    /// <summary>
    /// Holds one port for `ds.coi`, which makes a new instance for each port it checks.
    /// </summary>
    private sealed class dw
    {
        public Gaea.Engine.Core.Node.Port p;
        internal bool coo(Gaea.UI.Graph.Internal.NodeVisual shape)
        {
            try
            {
                // A shape matches when the GUID of the node it shows equals the port's source
                // layer Id.
                return shape.NGuid == p.SourceLayer;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, shape);
                throw;
            }
        }
    }
    /// <summary>
    /// Same test as `dw`: a shape matches when its `NGuid` equals `p.SourceLayer`.
    /// </summary>
    private sealed class dx
    {
        public Gaea.Engine.Core.Node.Port p;
        internal bool cop(Gaea.UI.Graph.Internal.NodeVisual shape)
        {
            try
            {
                return shape.NGuid == p.SourceLayer;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, shape);
                throw;
            }
        }
    }
    /// <summary>
    /// Keeps every layer except the port's source layer.
    /// </summary>
    private sealed class dy
    {
        public Gaea.Engine.Core.Node.Port port;
        internal bool coq(Gaea.Engine.Core.Layer.LayerBase x)
        {
            try
            {
                return x.Id != port.SourceLayer;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, x);
                throw;
            }
        }
    }
    /// <summary>
    /// Finds non-output ports whose source layer is a key in `guids`. Only the keys are read here,
    /// never the values.
    /// </summary>
    private sealed class dz
    {
        public System.Collections.Generic.Dictionary<System.Guid, System.Guid> guids;
        internal bool cos(Gaea.Engine.Core.Node.Port p)
        {
            try
            {
                // Output ports return false before the dictionary lookup, so only ports of other
                // types can match.
                if (p.PortType != Gaea.Engine.Core.Node.PortType.Output)
                    return guids.ContainsKey(p.SourceLayer);
                else
                    return false;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, p);
                throw;
            }
        }
        public System.Func<Gaea.Engine.Core.Node.Port, bool> cor;
    }
    /// <summary>
    /// Tests layers, text and resources against one stored GUID.
    /// </summary>
    private sealed class ea
    {
        public System.Guid guid;
        internal bool cot(Gaea.Engine.Core.Layer.LayerBase n)
        {
            try
            {
                return n.Id == guid;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, n);
                throw;
            }
        }
        /// <summary>
        /// Returns true when the text does not contain the GUID's default form (lowercase hex
        /// digits with hyphens). `Contains` is case-sensitive, so text holding the GUID in
        /// uppercase counts as not containing it.
        /// </summary>
        internal bool cou(string cx)
        {
            try
            {
                return !cx.Contains(guid.ToString());
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, cx);
                throw;
            }
        }
        /// <summary>
        /// True for resources whose `Parent` is the stored GUID; `cow` applies the same test.
        /// </summary>
        internal bool cov(Gaea.Core.Resources.IResource r)
        {
            try
            {
                return r.Parent == guid;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, r);
                throw;
            }
        }
        internal bool cow(Gaea.Core.Resources.IResource r)
        {
            try
            {
                return r.Parent == guid;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, r);
                throw;
            }
        }
    }
    /// <summary>
    /// A connector matches the port when their names are equal, using ordinal string comparison.
    /// </summary>
    private sealed class eb
    {
        public Gaea.Engine.Core.Node.Port port;
        internal bool cox(Telerik.Windows.Diagrams.Core.IConnector c)
        {
            try
            {
                return c.Name == port.Name;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, c);
                throw;
            }
        }
    }
    /// <summary>
    /// Same test as `dz`: a port matches when it is not an output and its source layer is a key in
    /// `guids`.
    /// </summary>
    private sealed class ec
    {
        public System.Collections.Generic.Dictionary<System.Guid, System.Guid> guids;
        internal bool coz(Gaea.Engine.Core.Node.Port p)
        {
            try
            {
                if (p.PortType != Gaea.Engine.Core.Node.PortType.Output)
                    return guids.ContainsKey(p.SourceLayer);
                else
                    return false;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, p);
                throw;
            }
        }
        public System.Func<Gaea.Engine.Core.Node.Port, bool> coy;
    }
    /// <summary>
    /// Matches a resource by Id against `importedResource`, which must be set before the first
    /// call.
    /// </summary>
    private sealed class ed
    {
        public Gaea.Core.Resources.IResource importedResource;
        internal bool cpa(Gaea.Core.Resources.IResource r)
        {
            try
            {
                return r.Id == importedResource.Id;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, r);
                throw;
            }
        }
    }
    /// <summary>
    /// Holds a GUID for matching layers by Id (`cpb`) and for keeping only text that does not
    /// contain the GUID's default form (`cpc`).
    /// </summary>
    private sealed class ef
    {
        public System.Guid guid;
        internal bool cpb(Gaea.Engine.Core.Layer.LayerBase n)
        {
            try
            {
                return n.Id == guid;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, n);
                throw;
            }
        }
        internal bool cpc(string cx)
        {
            try
            {
                return !cx.Contains(guid.ToString());
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, cx);
                throw;
            }
        }
    }
    /// <summary>
    /// A connection matches when its target's Id equals `s.Id`. A connection with no target throws.
    /// </summary>
    private sealed class eg
    {
        public Gaea.UI.Graph.Internal.NodeVisual s;
        internal bool cpd(Telerik.Windows.Diagrams.Core.IConnection c)
        {
            try
            {
                return c.Target.Id == s.Id;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, c);
                throw;
            }
        }
    }
    /// <summary>
    /// Tests which layers read from `layer`: `cph` with `cpi` requires the source port to be named
    /// `p.Name`, while `cpj` only requires a consuming port. `layer` must be set before any of
    /// these run.
    /// </summary>
    private sealed class eh
    {
        public Gaea.Engine.Core.Layer.LayerBase layer;
        public Gaea.Engine.Core.Node.Port p;
        internal bool cph(Gaea.Engine.Core.Layer.LayerBase l)
        {
            System.Func<Gaea.Engine.Core.Node.Port, bool> created = default;
            try
            {
                // `cpi` is wrapped in a delegate once and kept in `cpe`, so nested `Any` calls
                // over many layers reuse a single delegate.
                return l.Ports.Any(cpe ?? (cpe = created = new System.Func<Gaea.Engine.Core.Node.Port, bool>(cpi)));
            }
            catch (System.Exception ex)
            {
                A.VQ.S(ex, this, l, created);
                throw;
            }
        }
        public System.Func<Gaea.Engine.Core.Node.Port, bool> cpe;
        internal bool cpi(Gaea.Engine.Core.Node.Port pt)
        {
            try
            {
                // Both conditions must hold. A port fed from `layer`'s port "Out" matches only
                // when `p.Name` is "Out"; a port named the same but from another layer does not.
                if (pt.SourceLayer == layer.Id)
                    return pt.SourcePort == p.Name;
                else
                    return false;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, pt);
                throw;
            }
        }
        public System.Func<Gaea.Engine.Core.Layer.LayerBase, bool> cpf;
        public System.Func<Gaea.Engine.Core.Node.Port, bool> cpg;
        internal bool cpj(Gaea.Engine.Core.Node.Port pt)
        {
            try
            {
                if (pt.SourceLayer == layer.Id)
                    return pt.IsConsuming;
                else
                    return false;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, pt);
                throw;
            }
        }
    }
    /// <summary>
    /// A connection matches when either end is `n`, compared by Id; the target is read only when
    /// the source is not `n`.
    /// </summary>
    private sealed class ei
    {
        public Gaea.UI.Graph.Internal.NodeVisual n;
        internal bool cpk(Telerik.Windows.Diagrams.Core.IConnection c)
        {
            try
            {
                if (!(c.Source.Id == n.Id))
                    return c.Target.Id == n.Id;
                else
                    return true;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, c);
                throw;
            }
        }
    }
    /// <summary>
    /// Pairs links around one node: `cpl` finds links that enter at the `pIn` connector, `cpm`
    /// finds links that leave from the `pOut` connector, and `cpn` joins each outgoing link with
    /// the stored `linkIn`.
    /// </summary>
    private sealed class ej
    {
        public Gaea.Engine.Core.Node.Port pIn;
        public Gaea.Engine.Core.Node.Port pOut;
        public Telerik.Windows.Diagrams.Core.IConnection linkIn;
        internal bool cpl(Telerik.Windows.Diagrams.Core.IConnection link)
        {
            try
            {
                return link.TargetConnectorPosition == pIn.Name;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, link);
                throw;
            }
        }
        internal bool cpm(Telerik.Windows.Diagrams.Core.IConnection link)
        {
            try
            {
                return link.SourceConnectorPosition == pOut.Name;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, link);
                throw;
            }
        }
        /// <summary>
        /// `linkIn` is read when this runs, so it must be set first. Each call builds a new tuple
        /// with the incoming link first and the given outgoing link second.
        /// </summary>
        internal System.Tuple<Telerik.Windows.Diagrams.Core.IConnection, Telerik.Windows.Diagrams.Core.IConnection> cpn(Telerik.Windows.Diagrams.Core.IConnection linkOut)
        {
            try
            {
                return new System.Tuple<Telerik.Windows.Diagrams.Core.IConnection, Telerik.Windows.Diagrams.Core.IConnection>(linkIn, linkOut);
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, linkOut);
                throw;
            }
        }
    }
    /// <summary>
    /// Same test as `ei`: true when the connection's source or target has `n`'s Id.
    /// </summary>
    private sealed class ek
    {
        public Gaea.UI.Graph.Internal.NodeVisual n;
        internal bool cpo(Telerik.Windows.Diagrams.Core.IConnection c)
        {
            try
            {
                if (!(c.Source.Id == n.Id))
                    return c.Target.Id == n.Id;
                else
                    return true;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, c);
                throw;
            }
        }
    }
    /// <summary>
    /// Holds a layer that `em` reads through its `cpr` field; `cpq` keeps consuming ports fed from
    /// that layer.
    /// </summary>
    private sealed class el
    {
        public Gaea.Engine.Core.Layer.LayerBase l;
        public System.Func<Gaea.Engine.Core.Node.Port, bool> cpp;
        internal bool cpq(Gaea.Engine.Core.Node.Port pt)
        {
            try
            {
                if (pt.SourceLayer == l.Id)
                    return pt.IsConsuming;
                else
                    return false;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, pt);
                throw;
            }
        }
    }
    /// <summary>
    /// Tests whether a layer has a port fed from `cpr.l`'s port named `port.Name`. `cpr` must point
    /// at an `el` whose `l` is set, or `cpv` throws.
    /// </summary>
    private sealed class em
    {
        public Gaea.Engine.Core.Node.Port port;
        public GraphBase.el cpr;
        internal bool cpu(Gaea.Engine.Core.Layer.LayerBase lb)
        {
            System.Func<Gaea.Engine.Core.Node.Port, bool> created = default;
            try
            {
                // The inner predicate is created on the first call and kept in `cps`, so repeated
                // calls reuse the same delegate.
                return lb.Ports.Any(cps ?? (cps = created = new System.Func<Gaea.Engine.Core.Node.Port, bool>(cpv)));
            }
            catch (System.Exception ex)
            {
                A.VQ.S(ex, this, lb, created);
                throw;
            }
        }
        public System.Func<Gaea.Engine.Core.Node.Port, bool> cps;
        internal bool cpv(Gaea.Engine.Core.Node.Port pt)
        {
            try
            {
                if (pt.SourceLayer == cpr.l.Id)
                    return pt.SourcePort == port.Name;
                else
                    return false;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, pt);
                throw;
            }
        }
        public System.Func<Gaea.Engine.Core.Layer.LayerBase, bool> cpt;
    }
    /// <summary>
    /// Finds node visuals in the graph numbered `GlobalUI.aem` whose bounds overlap `shape`'s
    /// bounds.
    /// </summary>
    private sealed class en
    {
        public Telerik.Windows.Diagrams.Core.IShape shape;
        internal bool cpw(object o)
        {
            System.Windows.Rect bounds = default;
            try
            {
                // Exact type test first: other items, and subclasses of `NodeVisual`, return false
                // before their graph index or bounds are read.
                if (o.GetType() == typeof(Gaea.UI.Graph.Internal.NodeVisual) && AttachedProperties.GetGraphIndex((Gaea.UI.Graph.Internal.NodeVisual)o) == GlobalUI.aem)
                {
                    bounds = ((Gaea.UI.Graph.Internal.NodeVisual)o).Bounds;
                    // WPF `Rect.IntersectsWith` counts shared edges, so a node at x 0 to 100
                    // overlaps a shape that starts at x 100. If `shape` is itself one of the items
                    // tested, it matches itself.
                    return bounds.IntersectsWith(shape.Bounds);
                }
                else
                    return false;
            }
            catch (System.Exception ex)
            {
                A.VQ.S(ex, this, o, bounds);
                throw;
            }
        }
    }
    /// <summary>
    /// Finds the node visual that shows `layer`.
    /// </summary>
    private sealed class eo
    {
        public Gaea.Engine.Core.Layer.LayerBase layer;
        internal bool cpx(object n)
        {
            try
            {
                // The `as` cast gives null for items that are not `NodeVisual`, so such an item
                // throws here; the exception is logged and rethrown.
                return (n as Gaea.UI.Graph.Internal.NodeVisual).NGuid == layer.Id;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, n);
                throw;
            }
        }
    }
    /// <summary>
    /// Holds an existing layer and a dropped node visual for queries about the layers around the
    /// drop. `existingLayer` must be set before `cqd` or `cqf` runs, and `nvDroppedNode` before
    /// `cqe`.
    /// </summary>
    private sealed class ep
    {
        public Gaea.Engine.Core.Layer.LayerBase existingLayer;
        public Gaea.UI.Graph.Internal.NodeVisual nvDroppedNode;
        internal bool cqc(Gaea.Engine.Core.Layer.LayerBase ly)
        {
            System.Func<Gaea.Engine.Core.Node.Port, bool> created = default;
            try
            {
                // The `cqd` delegate is built once and kept in `cpy`, then reused for every later
                // layer.
                return ly.Ports.Any(cpy ?? (cpy = created = new System.Func<Gaea.Engine.Core.Node.Port, bool>(cqd)));
            }
            catch (System.Exception ex)
            {
                A.VQ.S(ex, this, ly, created);
                throw;
            }
        }
        public System.Func<Gaea.Engine.Core.Node.Port, bool> cpy;
        internal bool cqd(Gaea.Engine.Core.Node.Port po)
        {
            try
            {
                // Only ports fed from the existing layer's port named exactly "Output" match; the
                // comparison is case-sensitive.
                if (po.SourceLayer == existingLayer.Id)
                    return po.SourcePort == "Output";
                else
                    return false;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, po);
                throw;
            }
        }
        public System.Func<Gaea.Engine.Core.Layer.LayerBase, bool> cpz;
        internal bool cqe(Gaea.Engine.Core.Layer.LayerBase ThirdNode)
        {
            try
            {
                // Keeps every layer except the dropped node's own layer. `GetLayer()` runs again
                // for each layer tested.
                return ThirdNode.Id != nvDroppedNode.GetLayer().Id;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, ThirdNode);
                throw;
            }
        }
        public System.Func<Gaea.Engine.Core.Layer.LayerBase, bool> cqa;
        public System.Func<Gaea.Engine.Core.Node.Port, bool> cqb;
        internal bool cqf(Gaea.Engine.Core.Node.Port x)
        {
            try
            {
                // Keeps input ports fed from `existingLayer`, whatever source port they use.
                if (x.PortType == Gaea.Engine.Core.Node.PortType.Input)
                    return x.SourceLayer == existingLayer.Id;
                else
                    return false;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, x);
                throw;
            }
        }
    }
    /// <summary>
    /// Turns a call on `s` with the stored layer into a parameterless method, so it can be passed
    /// where no arguments are given.
    /// </summary>
    private sealed class er
    {
        public A.WE s;
        public Gaea.Engine.Core.Layer.LayerBase layer;
        internal void cqg()
        {
            try
            {
                s.fgh(layer, false);
            }
            catch (System.Exception ex)
            {
                A.VQ.C(ex, this);
                throw;
            }
        }
    }
    /// <summary>
    /// Builds navigation menu entries for layers, wired to `cqh`.
    /// </summary>
    private sealed class es
    {
        public Gaea.Engine.Core.Layer.LayerBase layer;
        public GraphBase cqh;
        internal System.Windows.Controls.MenuItem cqi(string p, Gaea.Engine.Core.Layer.LayerBase l)
        {
            try
            {
                // The header joins the prefix and the layer name with a middle dot, so "Input" and
                // "Erosion" give "Input · Erosion". `Tag` holds the layer's Guid, boxed, so a
                // click handler reading `Tag` gets that Guid. The border colour comes from the
                // layer's node type.
                var item = new System.Windows.Controls.MenuItem() { Header = p + " · " + l.DisplayName, Tag = l.Id, Icon = "🠶", BorderBrush = cqh.GetConnectionBrush(l.NodeType), };
                item.Click += new System.Windows.RoutedEventHandler(cqh.NavigateToNode_Click);
                return item;
            }
            catch (System.Exception ex)
            {
                A.VQ.S(ex, this, p, l);
                throw;
            }
        }
    }
    /// <summary>
    /// Tests whether a layer has an input fed from `cqj.layer`'s port named `port.Name`. Only
    /// `Inputs` is searched, not every port, and `cqj` must be set first.
    /// </summary>
    private sealed class et
    {
        public Gaea.Engine.Core.Node.Port port;
        public GraphBase.es cqj;
        internal bool cql(Gaea.Engine.Core.Layer.LayerBase l)
        {
            System.Func<Gaea.Engine.Core.Node.Port, bool> created = default;
            try
            {
                return l.Inputs.Any(cqk ?? (cqk = created = new System.Func<Gaea.Engine.Core.Node.Port, bool>(cqm)));
            }
            catch (System.Exception ex)
            {
                A.VQ.S(ex, this, l, created);
                throw;
            }
        }
        public System.Func<Gaea.Engine.Core.Node.Port, bool> cqk;
        internal bool cqm(Gaea.Engine.Core.Node.Port p)
        {
            try
            {
                if (p.SourceLayer == cqj.layer.Id)
                    return p.SourcePort == port.Name;
                else
                    return false;
            }
            catch (System.Exception ex)
            {
                A.VQ.I(ex, this, p);
                throw;
            }
        }
    }
    /// <summary>
    /// Signature for handlers that apply a preset to a given layer; `CreatePresetHandler` below
    /// takes the preset alone.
    /// </summary>
    public delegate void ApplyPresetHandler(Gaea.Services.Preset.Preset preset, Gaea.Engine.Core.Layer.LayerBase layer);
    public delegate void CreatePresetHandler(Gaea.Services.Preset.Preset preset);
}
}
