/*
 * Declares what a build pipeline exposes: a settable failure flag and build counters, events that
 * report progress at build, bucket and node level, and the steps from loading a cache through to
 * finishing a build.
 */
using System;
using Gaea.Engine;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Model.Output;
using Gaea.Export;
using Humanizer;

namespace Gaea.Build
{
    internal interface IBuildPipeline
    {
        bool Failed
        {
            get;
            set;
        }

        int CurrentBuild
        {
            get;
            set;
        }

        int TotalBuilds
        {
            get;
            set;
        }

        event EventHandler<string> BuildProgress;

        event EventHandler BuildStarted;

        event EventHandler BuildFinished;

        event EventHandler<string> BucketStarted;

        event EventHandler<string> BucketFinished;

        /// <summary>
        /// Node progress carries a float, unlike the other node events, which carry a string.
        /// </summary>
        event EventHandler<float> NodeProgress;

        event EventHandler<string> NodeStarted;

        event EventHandler<string> NodeSaving;

        event EventHandler<string> NodeFinished;

        event EventHandler<string> NodeError;

        void Build();

        void LoadCache();

        void PrepareBuild();

        void PerformBuild();

        void SaveNode(LayerBase layer);

        void NextBuild();

        /// <summary>
        /// Callers who leave out the argument report the build as not failed.
        /// </summary>
        void FinishBuild(bool hasFailed = false);

        void ClearOrphanCache(LayerBase layer);
    }
}
