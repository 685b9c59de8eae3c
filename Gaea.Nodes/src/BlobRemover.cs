/*
 * Removes small connected regions from a height map by running ImageMagick's connected-components
 * filter on it and committing the merged result as grayscale. Build can first terrace the input
 * into Quantization levels so that nearby heights fall into the same component. UpdateUI shows the
 * Quantization control only when that option is on.
 */
using System;
using ImageMagick;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Family("Utilities")]
[Name("BlobRemover")]
[ShortCode("blo")]
[Toolbox(NodeCategory.Height)]
[Classification(Classification.Utilities)]
public class BlobRemover : Node
{
    public BlobRemover()
    {
        Name = "BlobRemover";
    }

    [Parameter(0.05f, 0f, 1f)]
    public float Range { get; set; } = 0.071f;

    [Parameter(4, 4, 8)] public int Connectivity { get; set; } = 5;

    [Parameter(false, 0, 1)]
    public bool EnforceQuantization { get; set; } = false;
    [Parameter(64, 16, 128)] public int Quantization { get; set; } = 53;

    internal override void UpdateUI()
    {
        VisibilityTable[nameof(Quantization)] = EnforceQuantization;
    }

    internal override void Build()
    {
        MagickImage live;

        // Terracing into Quantization steps turns near-equal heights into equal ones, so they join
        // one component instead of forming many tiny ones.
        if (EnforceQuantization)
            live = In.Map.Copy()
                .Terrace(Quantization, 1f, 1f, 1f, 0, false)
                .ToMagickImage();
        else
            live = In.Map.ToMagickImage();

        try
        {
            // Components smaller than resolution X times Range pixels are merged away: at 1024
            // pixels the default 0.071 gives a threshold of about 72.7. MeanColor paints each
            // remaining component with its mean color.
            var ccs = new ConnectedComponentsSettings
            {
                Connectivity = (uint)Connectivity,
                AreaThreshold = new ImageMagick.Threshold(context.Resolution.X * Range),
                MeanColor = true
            };
            live.ConnectedComponents(ccs);
        }
        catch (Exception ex)
        {
            // Only an exception whose message mentions curl is reported as a node failure; any
            // other is swallowed and the image continues as it stands.
            if (ex.Message.Contains("curl"))
                ExHelper.NodeFailed("Can't run BlobRemover, which requires installing the open-source ImageMagick library\r\n\r\nhttps://imagemagick.org/script/download.php");
        }

        // Grayscale conversion returns the image to gray values before it is turned back into a
        // map.
        live.Grayscale();
        live.Settings.ColorType = ColorType.Grayscale;

        Commit(live.ToMap(true), true, true);
    }
}
