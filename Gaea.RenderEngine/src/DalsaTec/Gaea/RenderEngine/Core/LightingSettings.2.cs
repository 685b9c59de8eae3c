/*
 * Holds the default sun direction, sun colour and ambient colour used for lighting.
 */
using System;
using System.Numerics;

namespace DalsaTec.Gaea.RenderEngine.Core
{
    public class LightingSettings
    {
        /// <summary>
        /// Normalizing (1,1,1) gives about 0.577 on each axis.
        /// </summary>
        public Vector3 SunDirection = Vector3.Normalize(new(1, 1, 1));
        public Vector3 SunColor = new(1f, 0.93f, 0.8f);
        public Vector3 AmbientColor = new(0.7f, 0.8f, 0.9f);
    }
}
