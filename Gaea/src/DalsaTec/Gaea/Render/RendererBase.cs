/*
 * Turns a node port's cached maps into a preview. Render(node, port) calls GetRender and raises
 * RenderCompleted with the result. GetRender picks the heightfield and colour map that match the
 * port's render intent. The pixels come from a stored thumbprint image, from the raw colours, or
 * from the lighting pass that subclasses supply by overriding Render(ref Map, Map). For HQ nodes
 * the build context is switched to an 8192 resolution HQ cluster during the call and reset
 * afterwards.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Engine.SyclFunctions;
using DalsaTec.Gaea.Nodes;

namespace DalsaTec.Gaea.Render;

public class RendererBase
{
  public delegate void RenderCompletedHandler((Map, PoolArray<byte>) output, Node node);

  public event RenderCompletedHandler RenderCompleted;

  internal bool IsRendering = false;

  /// <summary>
  /// When true, Render(node, port) returns without rendering or raising RenderCompleted, while
  /// direct GetRender calls still work.
  /// </summary>
  public bool IsSuspended { get; set; } = false;

  /// <summary>
  /// Used only for maps whose intent is Color, in ResolveColorfield.
  /// </summary>
  public ProcessInput PostProcess { get; set; } = ProcessInput.None;

  public RendererQuality Quality { get; set; }

  /// <summary>The region the previews are cut to (null: the whole terrain).</summary>
  public WorldPortion Actor => Terrain.Region;

  internal virtual void RefreshLighting(Resolution resolution, float azimuth = -33, float altitude = 25)
  {
  }

  public void Render(Node node, Port port)
  {
    if (IsSuspended)
      return;
    var output = GetRender(node, port);
    RaiseRenderCompleted(output, node);
  }

  public (Map, PoolArray<byte>) GetRender(Node node, Port port)
  {
    (Map, PoolArray<byte>) output = new();

    if (node.IsHQ)
    {
      BuildOrchestrator.CurrentContext = new(new Resolution(8192))
      {
        Cluster = CacheClusters.HQ
      };
    }

    var intent = port.RenderIntent;
    // A node-level override replaces the port's intent for both map lookups and for the final
    // render.
    if (node.RenderIntentOverride != null)
    {
      intent = node.RenderIntentOverride.Value;
    }

    var heightfield = ResolveHeightfield(node, port, intent);

    Map colorfield;
    // Only the Out port uses a stored thumbprint image. When one exists it becomes the pixel
    // output and no colour map is resolved.
    if (port.Name == "Out")
    {
      var image = ProjectSession.GetThumbprintBuffer(node.Thumbprint);
      if (image != null)
      {
        output.Item1 = heightfield;
        output.Item2 = image;
        colorfield = null;
      }
      else
        colorfield = ResolveColorfield(node, port, intent);
    }
    else
      colorfield = ResolveColorfield(node, port, intent);

    // Item2 is set only when a thumbprint was found, so lighting runs only when there is none.
    if (output.Item2 == null)
      output = GetRender(ref heightfield, colorfield, intent);

    if (node.IsHQ)
    {
      // Sets a new default context instead of restoring the one that was active before the HQ
      // switch.
      BuildOrchestrator.CurrentContext = new BuildContext();
    }
    return output;
  }

  private Map ResolveColorfield(Node node, Port port, RenderIntent Intent)
  {
    Map map = null;
    // Colour, moisture and inundation intents read this port's cached map unless the node forces
    // height. Only Color gets the post-process and the mask palette.
    if (Intent is RenderIntent.Color or RenderIntent.Moisture or RenderIntent.Inundation)
    {
      if (node.RenderIntentOverride != RenderIntent.Height)
      {
        map = EngineFacade.GetCache(node.Id, port.Name)?.Data?.Copy();
        if (Intent == RenderIntent.Color)
        {
          map = PostProcess switch
          {
            ProcessInput.Equalize => map.Equalize(),
            ProcessInput.Autolevel => map.Normalize(),
            _ => map,
          };
          map = Clut(map, B.MaskClut);
        }
      }
    }
    // A node with custom colorization supplies the colour map for its primary port when no cached
    // map was found.
    if (node.Metadata.HasCustomColorization && port.IsPrimary() && map == null)
    {
      map = node.GetCustomColorMap();
    }

    return map;
  }

  private static Map ResolveHeightfield(Node node, Port port, RenderIntent Intent)
  {
    Map map = null;
    // Sources are tried in order: the custom underlay's Out cache, then this port's cache when the
    // intent is height, then the map connected to the input, then an empty map.
    if (node.Metadata.HasCustomUnderlay)
    {
      map = EngineFacade.GetCache(node.GetCustomUnderlay(), "Out")?.Data?.Copy();
    }

    if (map == null && Intent == RenderIntent.Height)
    {
      map = EngineFacade.GetCache(node.Id, port.Name)?.Data?.Copy();
    }

    // For a secondary port on a node whose Out port shows height, the Out cache wins over the
    // earlier choices unless an intent override is set. This return skips the input and empty-map
    // fallbacks.
    if (port.Name != "Out" && node.Out.RenderIntent == RenderIntent.Height)
    {
      if (node.RenderIntentOverride == null)
        return EngineFacade.GetCache(node.Id, "Out")?.Data?.Copy();
    }

    map ??= node.In?.GetConnectedMap()?.Copy();
    map ??= MapFactory.CreateEmpty(true);
    return map;
  }

  public (Map, PoolArray<byte>) GetRender(ref Map heightfield, Map colorfield, RenderIntent intent)
  {
    // Colour and moisture skip lighting and return the raw colours. Single-channel maps are made
    // RGB first.
    if (intent == RenderIntent.Color || intent == RenderIntent.Moisture)
    {
      if (colorfield.NumberOfChannels == 1)
      {
        var bytes = colorfield.ToRgb();
        var pixels = bytes.ToPoolArray();
        return (heightfield, pixels);
      }
      return (heightfield, colorfield.ToPoolArray());
    }
    else if (colorfield?.NumberOfChannels == 1) //convert mono to color because Render requires color
    {
      // Repeating the single channel three times gives a grey RGB map.
      colorfield = new Map(colorfield, colorfield, colorfield);
    }

    // A height preview that has no colour map is tinted with the height palette when the
    // HeightClut option is on.
    if (User.Options.Viewport.HeightClut > 0 && intent == RenderIntent.Height && colorfield == null)
    {
      colorfield = GetCluttedMap(heightfield);
    }

    var image = Render(ref heightfield, colorfield);
    if (B.ShowOverlay)
    {
      image = B.ApplyOverlay(image);
    }

    return (heightfield, image.ToPoolArray());
  }

  internal Map GetCluttedMap(Map heightfield)
  {
    if (User.Options.Viewport.HeightClut == 0)
    {
      return null;
    }
    // With UseFullRange the heights are equalized before the palette is applied; without it the
    // palette maps the raw heights. Invert always works on a copy of the heightfield.
    var cluttedMap = B.UseFullRange
      ? (B.Invert
          ? MapFlip.Invert(heightfield.Copy()).Equalize()
          : heightfield.Copy().Equalize()).Clut(B.HeightfieldClut)
      : (B.Invert
          ? MapFlip.Invert(heightfield.Copy())
          : heightfield)
      .Clut(B.HeightfieldClut);

    // Maps wider than 4096 pixels skip the colour erosion pass and keep the plain palette colours.
    if (heightfield.Width > 4096)
    {
      return cluttedMap;
    }

    Map map = default;
    // With ColorErosion on, a draft colour transport simulation runs over the palette colours,
    // using the heightfield as terrain. The map it writes through the ref argument replaces the
    // palette map.
    if (cluttedMap != null && B.ColorErosion)
    {
      ColorTransport.Parameters p = new()
      {
        Resolution = heightfield.Resolution,
        TransportDistance = 0.65f,
        SedimentDensity = 0.65f,
        Blend = 0.8f,
        FlowVolume = 0f,
        ColorHold = 0.5f,
        LaminarFlow = false,
        Seed = 0,
        DraftQuality = true
      };

      (Map, Map, Map, Map) opt = (heightfield, cluttedMap, null, null);

      ColorTransport.Simulation(p, ref opt, ref map);
      cluttedMap = map;
    }

    return cluttedMap;
  }

  internal Map Clut(Map map, params Engine.Color[] clut)
  {
    return map.Clut(clut);
  }

  /// <summary>
  /// Lighting renderers such as RealisticRenderer override this method; the base version produces
  /// no image.
  /// </summary>
  public virtual Map Render(ref Map heightfield, Map colorfield)
  {
    return null;
  }

  /// <summary>
  /// Handlers receive the heightfield and pixel pair along with the node it was rendered for.
  /// </summary>
  protected virtual void RaiseRenderCompleted((Map, PoolArray<byte>) output, Node node)
  {
    RenderCompleted?.Invoke(output, node);
  }

  public RenderMode Mode { get; set; } = RenderMode.Viewport;
}
