/*
 * Read-only shortcuts to the current session's sizing values, fetched again on every access so
 * they follow changes to the session. Thumbnail and full sizes come from the session's preview and
 * sizing resolutions, the HD size comes from the current terrain state, and bake and bucket sizes
 * come from the current build definition, with integer sizes turned into a Resolution through
 * ToResolution.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Core;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using System.Numerics;

internal static class ResolutionSettings
{
    /// <summary>
    /// Only the X component is returned here.
    /// </summary>
    static internal int ThumbnailWidth
    {
        get { return ProjectSession.PreviewResolution.X; }
    }

    static internal Resolution ThumbnailResolution
    {
        get { return ProjectSession.PreviewResolution; }
    }

    static internal int FullWidth
    {
        get { return ProjectSession.SizingResolution.X; }
    }

    static internal Resolution FullResolution
    {
        get { return ProjectSession.SizingResolution; }
    }

    static internal int HdSize
    {
        get { return ProjectSession.CurrentTerrainState.HDResolution; }
    }

    static internal Resolution HdResolution
    {
        get { return GeneralExtensions.ToResolution(ProjectSession.CurrentTerrainState.HDResolution); }
    }

    static internal int BakeEdgeSize
    {
        get { return ProjectSession.CurrentBuildDefinition.Sizing.EdgeSize; }
    }

    static internal int BucketSize
    {
        get { return ProjectSession.CurrentBuildDefinition.Sizing.BucketResolution; }
    }

    static internal int BakeSize
    {
        get { return ProjectSession.CurrentBuildDefinition.Sizing.BakeResolution; }
    }

    static internal Resolution BakeResolution
    {
        get { return GeneralExtensions.ToResolution(ProjectSession.CurrentBuildDefinition.Sizing.BakeResolution); }
    }

    /// <summary>
    /// Built from the same BakeResolution value as BakeResolution.
    /// </summary>
    static internal Resolution BakeResolutionDetail
    {
        get { return GeneralExtensions.ToResolution(ProjectSession.CurrentBuildDefinition.Sizing.BakeResolution); }
    }

    /// <summary>
    /// Read from BucketSizeWithMargin, a separate value from BucketSize.
    /// </summary>
    static internal int BucketMarginSize
    {
        get { return ProjectSession.CurrentBuildDefinition.Sizing.BucketSizeWithMargin; }
    }

    static internal Resolution BucketMarginResolution
    {
        get { return GeneralExtensions.ToResolution(ProjectSession.CurrentBuildDefinition.Sizing.BucketSizeWithMargin); }
    }
}
