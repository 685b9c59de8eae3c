/*
 * Application run modes. Only values 0 to 4 are explicit, and later members count up from
 * Animator, so Desktop is 5 and FullWithoutAssetFolder is 20.
 */
using System;

namespace DalsaTec.Gaea
{
    public enum ApplicationMode : Int32
    {
        UI = 0,
        Swarm = 1,
        SwarmAutomated = 2,
        ErosionStudio = 3,
        Animator = 4,
        Desktop,
        Editor,
        Farm,
        NetworkJob,
        Runtime,
        Worker,
        Build,
        Headless,
        // Modes the nodes name
        Normal,
        Preview,
        Render,
        Bake,
        RemoteBake,
        Thumbnail,
        ThumbnailAsset,
        FullWithoutAssetFolder,
    }
}
