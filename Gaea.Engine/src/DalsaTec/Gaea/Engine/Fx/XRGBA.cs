/*
 * Holds an X value plus red, green, blue and alpha floats; the parameterless constructor leaves X,
 * R, G and B at zero and A at 1.
 */
namespace DalsaTec.Gaea.Engine.Fx
{
    public struct XRGBA
    {
        private float _x = 0;
        private float _r = 0;
        private float _g = 0;
        private float _b = 0;
        private float _a = 1.0f;
        public XRGBA()
        {
        }

        public float X { get => _x; set => _x = value; }
        public float R { get => _r; set => _r = value; }
        public float G { get => _g; set => _g = value; }
        public float B { get => _b; set => _b = value; }
        public float A { get => _a; set => _a = value; }
        public XRGBA(Float4 f)
        {
            // Float4's W becomes X, and its X, Y and Z become R, G and B.
            X = f.W; R = f.X; G = f.Y; B = f.Z;
        }

        public override string ToString()
        {
            // Alpha is not included in the text form.
            return $"{X},{R},{G},{B}";
        }
    }
}
