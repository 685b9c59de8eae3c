// The tests reach the renderer's internal helpers (grid mesh, shader include expansion).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Gaea.Tests")]
