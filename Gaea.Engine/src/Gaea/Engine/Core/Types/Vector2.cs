/*
 * A float 2D vector value type with component-wise arithmetic, scaling by a scalar and a Euclidean
 * length. Every operator builds a new Vector2 and leaves its operands unchanged.
 */
#pragma warning disable 1591

namespace Gaea.Engine.Core.Types {
    
    
    public struct Vector2 {
        
        private float _x;
        
        private float _y;
        
        public Vector2(float x, float y) {
            this._x = x;
            this._y = y;
        }

        public float X {
            get {
                return _x;
            }
            set {
                _x = value;
            }
        }
        
        public float Y {
            get {
                return _y;
            }
            set {
                _y = value;
            }
        }

        /// <summary>
        /// This is a component-wise product, not a dot product: (2, 3) * (4, 5) gives (8, 15).
        /// </summary>
        public static Vector2 operator *(Vector2 a, Vector2 b) {
            return new Vector2(a.X * b.X, a.Y * b.Y);
        }

        public static Vector2 operator *(Vector2 a, float b) {
            return new Vector2(a.X * b, a.Y * b);
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) {
            return new Vector2(a.X + b.X, a.Y + b.Y);
        }
        
        public static Vector2 operator -(Vector2 a, Vector2 b) {
            return new Vector2(a.X - b.X, a.Y - b.Y);
        }
        
        public static Vector2 operator /(Vector2 a, Vector2 b) {
            // Float division does not throw, so a zero component in b gives infinity or NaN in
            // that component.
            return new Vector2(a.X / b.X, a.Y / b.Y);
        }

        public float Magnitude {
            get {
                // The sum of squares is computed in float and widened to double for Math.Sqrt, so
                // (3, 4) gives 5.
                return (float)System.Math.Sqrt(X * X + Y * Y);
            }
        }

        public override string ToString() {
            return $"{X}, {Y}";
        }
    }
}
#pragma warning restore 1591
