/*
 * Observable collection of LayerBase with no members of its own, so every add, remove and change
 * notification comes from the base class.
 */
using System;
using System.Collections.ObjectModel;

using Gaea.Engine.Core.Layer;

namespace Gaea.Engine.Core.Layer;

[Serializable]
public class LayerManager : ObservableCollection<LayerBase>
{
}
