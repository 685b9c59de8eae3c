[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Gaea")] // the editor uses node internals (TileInput, Gradients)
