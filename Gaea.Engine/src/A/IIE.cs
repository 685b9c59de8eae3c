/*
 * Mutable record of a position, a tile type and two flags, IsBuilt and IsActive. Each is exposed
 * through a property whose getter and setter only read or write the field, with no checks or side
 * effects.
 */
using System.Runtime.CompilerServices;

namespace A
{
    public class IIE
    {
        RTA position;
        private Gaea.TileType tileType;
        private bool isBuilt;
        private bool isActive;

        public RTA Position
        {
            get => position;
            set
            {
                position = value;
            }
        }

        public Gaea.TileType TileType
        {
            get => tileType;
            set
            {
                tileType = value;
            }
        }

        public bool IsBuilt
        {
            get => isBuilt;
            set
            {
                isBuilt = value;
            }
        }

        public bool IsActive
        {
            get => isActive;
            set
            {
                isActive = value;
            }
        }
    }
}
