/*
 * Twists a heightfield in one of two ways picked by Mode: a single swirl around a point set by X
 * and Y, or a distortion through randomly seeded control points. The 3D and 2D gizmos write X and
 * Y directly, and the gizmo position reads them back. Build chooses the path by Mode and commits
 * only one result; the random path goes through a Magick.NET image and then converts back to a
 * map.
 */
using ImageMagick;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;

namespace DalsaTec.Gaea.Nodes
{
    [New(NewNodeType.ContextMenu)]
    [Family("Effect")]
    [Name("Swirl")]
    [ShortCode("swi")]
    [Toolbox(NodeCategory.Distort)]
    [Classification(Classification.Fast)]
    [Gizmo(GizmoType.Rotation)]
    public class Swirl : Node
    {
        private SwirlType mMode;

        /// <summary>
        /// Swirl size as a fraction of the context resolution; Build turns it into a pixel value
        /// for SwirlHeightfield.
        /// </summary>
        private float mSize = 0.15f;

        private float mX = 0.5f;

        private float mY = 0.5f;

        private WhorlType mType;

        private int mWhorls = 10;

        private float mPower = 0.3f;

        /// <summary>
        /// Seeds the Random in Build, so the same seed, Whorls, Power and image width always give
        /// the same control points.
        /// </summary>
        private int mSeed = Global.GetRandomSeed();

        [IsPrime]
        [Parameter(Parameters.List, SwirlType.Swirl)]
        public SwirlType Mode
        {
            get
            {
                return mMode;
            }
            set
            {
                mMode = value;
            }
        }

        [Parameter(0.15f)]
        public float Size
        {
            get
            {
                return mSize;
            }
            set
            {
                mSize = value;
            }
        }

        [Parameter(0.5)]
        public float X
        {
            get
            {
                return mX;
            }
            set
            {
                mX = value;
            }
        }

        [Parameter(0.5)]
        public float Y
        {
            get
            {
                return mY;
            }
            set
            {
                mY = value;
            }
        }

        [Parameter(Parameters.List, WhorlType.Stretch)]
        public WhorlType Type
        {
            get
            {
                return mType;
            }
            set
            {
                mType = value;
            }
        }

        /// <summary>
        /// Number of whorls, from 3 to 150; Build makes four point values per whorl.
        /// </summary>
        [Parameter(10f, 3f, 150f)]
        public int Whorls
        {
            get
            {
                return mWhorls;
            }
            set
            {
                mWhorls = value;
            }
        }

        [Parameter(0.3f, 0f, 3f)]
        public float Power
        {
            get
            {
                return mPower;
            }
            set
            {
                mPower = value;
            }
        }

        [Parameter(Parameters.Seed)]
        public int Seed
        {
            get
            {
                return mSeed;
            }
            set
            {
                mSeed = value;
            }
        }

        public Swirl()
        {
            base.Name = "Swirl";
        }

        /// <summary>
        /// Size and the X/Y position apply only to the heightmap swirl, and Whorls, Power, Seed and
        /// Type apply only to the random whorl mode.
        /// </summary>
        internal override void UpdateUI()
        {
            bool heightmap = Mode == SwirlType.SwirlHeightmap;
            bool swirl = Mode == SwirlType.Swirl;
            this.VisibilityTable["Size"] = heightmap;
            this.VisibilityTable["X"] = heightmap;
            this.VisibilityTable["Y"] = heightmap;
            this.VisibilityTable["Whorls"] = swirl;
            this.VisibilityTable["Power"] = swirl;
            this.VisibilityTable["Seed"] = swirl;
            this.VisibilityTable["Type"] = swirl;
        }

        /// <summary>
        /// Both gizmo hit handlers take only the hit X and Y; rotation, scale and Z are ignored.
        /// </summary>
        internal override void GizmoHit(Vector3 hit)
        {
            X = hit.X;
            Y = hit.Y;
        }

        internal override void Gizmo2DHit(Vector3 hit, float rotate = 0f, float scale = 1f)
        {
            X = hit.X;
            Y = hit.Y;
        }

        internal override Vector3 Gizmo2DPosition()
        {
            return new Vector3(X, Y, 0f);
        }

        internal override Vector3 GetGizmoPosition()
        {
            return new Vector3(X, Y, 0f);
        }

        internal override void Build()
        {
            // With no input map, the missing connection is reported through
            // ExHelper.RequiredNotConnected.
            Map map = In.GetMap();
            if (map == null)
            {
                throw ExHelper.RequiredNotConnected("In");
            }
            if (Mode == SwirlType.SwirlHeightmap)
            {
                // Example: Size 0.15 at resolution 1024 gives (int)(0.15·4·1024)=614, then integer
                // division by 2 gives 307. Y is passed as 1−Y, flipping its direction.
                Map commitMap = Others.SwirlHeightfield(x: (int)(Size * 4f * ((float?)base.context?.Resolution.X)) / 2, src: map, relativePosition: new Float2(X, 1f - Y));
                Commit(commitMap, true, true);
            }
            // After the heightmap commit this returns, so the two modes never both commit.
            if (Mode != SwirlType.Swirl)
            {
                return;
            }
            MagickImage magickImage = map.Magick();
            // Mirror virtual pixels give the distortion mirrored values beyond the image edge;
            // spline interpolation smooths resampled values.
            magickImage.VirtualPixelMethod = VirtualPixelMethod.Mirror;
            magickImage.Interpolate = PixelInterpolateMethod.Spline;
            Random random = new Random(Seed);
            List<double> points = new List<double>();
            // Example: width 1024, Power 0.3 gives (int)(1024·0.3·0.3)=92, so stretch points lie
            // within 92 pixels of their whorl center; Power 0 gives a spread of 0.
            int spread = (int)((float)magickImage.Width * Power * 0.3f);
            if (Type == WhorlType.Pins)
            {
                // The artifact value is formatted with the invariant culture so the decimal
                // separator does not depend on the machine's locale.
                magickImage.SetArtifact("dif", (Power * 5f).ToString(CultureInfo.InvariantCulture));
                // Pins fills all Whorls·4 values independently across the full width, with no
                // shared center.
                for (int i = 0; i < Whorls * 4; i++)
                {
                    points.Add(random.Next(0, (int)magickImage.Width));
                }
            }
            else
            {
                // Each whorl picks a center and four values within ±spread of it; Random.Next
                // excludes its upper bound, and a spread of 0 makes all four equal the center.
                for (int j = 0; j < Whorls; j++)
                {
                    int center = random.Next(0, (int)magickImage.Width);
                    points.Add(random.Next(center - spread, center + spread));
                    points.Add(random.Next(center - spread, center + spread));
                    points.Add(random.Next(center - spread, center + spread));
                    points.Add(random.Next(center - spread, center + spread));
                }
            }
            // Shepards distortion reads the list in groups of four as a source x,y and a
            // destination x,y, so a group whose source and destination are equal leaves its point
            // in place.
            magickImage.Distort(DistortMethod.Shepards, points.ToArray());
            Commit(magickImage.Engine(true), true, true);
        }
    }
}
