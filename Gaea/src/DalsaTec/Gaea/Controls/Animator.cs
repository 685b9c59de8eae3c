/*
 * Drives animated and sequenced image captures of the terrain and node graph, either by rotating
 * the terrain frame by frame or by reacting to render-completed events. The turntable loops hop
 * onto the shell's dispatcher for each frame: they rotate the terrain about Z, yield until the UI
 * is idle, take a screenshot, then report progress. The property and node-sequence captures
 * subscribe a handler to B.Current.RenderCompleted and pass it the target file through the shared
 * capturePath field, so that field must be set before each render. Start arms a separate handler
 * that steps a "Transition" variable on each completed render until Frames is reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;

using OpenTK.Mathematics;

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Render;

using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;


namespace DalsaTec.Gaea.Controls;

internal static class Animator
{
    private const float degrees = 180f;

    /// <summary>
    /// Counts render-completed events seen since Start; Current_RenderCompleted stops advancing
    /// once it equals Frames.
    /// </summary>
    internal static int CurrentFrame = 0;

    internal static int    Frames    { get; set; } = 360;
    internal static bool   Clockwise { get; set; } = true;

    /// <summary>
    /// Shared between the capture loops and the render-completed handlers; it holds the file the
    /// next handler call writes to.
    /// </summary>
    private static string capturePath = "";


    /// <summary>
    /// Removing the handler before adding it keeps exactly one subscription, however often Start is
    /// called.
    /// </summary>
    internal static void Start()
    {
        B.Current.RenderCompleted -= Current_RenderCompleted;
        B.Current.RenderCompleted += Current_RenderCompleted;

        CurrentFrame = 0;

        V.SetVariableValue("Transition", 0f.ToString());
    }


    /// <summary>
    /// Each frame is written as outputPath plus a four-digit index, e.g. "out" and frame 7 give
    /// "out_0007.png".
    /// </summary>
    internal static async Task TurntableAsync(int totalFrames, string outputPath)
    {
        if (totalFrames <= 0) throw new ArgumentOutOfRangeException(nameof(totalFrames));

        Dispatcher dispatcher = O.Shell.Dispatcher;

        // read initial Yaw on UI thread
        float initialYaw = await dispatcher.InvokeAsync(() => O.Viewport.GetCameraYaw());

        try
        {
            Quaternion initialRotation = O.Viewport.TerrainObject.Transform.Rotation;

            for (int currentFrame = 0; currentFrame < totalFrames; currentFrame++)
            {
                int frame = currentFrame;

                // The outer await yields the Task returned by the async lambda and the inner await
                // waits for it to finish, so each frame is fully captured before the loop moves
                // on.
                await await dispatcher.InvokeAsync<Task>(async () =>
                {
                    // 1) Rotation
                    float angleRadians = (float)MathHelper.DegreesToRadians(360f * currentFrame / totalFrames);
                    // The angle grows evenly over one full turn, e.g. with 360 frames frame 90
                    // gives 90 degrees (π/2) about Z, applied on top of the starting rotation.
                    O.Viewport.TerrainObject.Transform.Rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, angleRadians) * initialRotation;

                    // 2) UI refresh
                    await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);

                    // 3) Export
                    await Shell.TakeScreenshot($"{outputPath}_{frame:D04}.png", 1);

                    // 4) Update Progress
                    S.SplashScreen.SetProgress((frame + 1f) / totalFrames);
                    // Progress uses frame + 1, so the last frame reports exactly 1.
                    S.SplashScreen.SetMessage($"Captured {frame + 1:000} of {totalFrames:000} frames...");
                });
            }
            S.SplashScreen.SetMessage("Capture complete!");
        }
        finally
        {
            // Runs on the UI thread even after a failed frame, restoring the camera yaw read at
            // the start and hiding the splash screen.
            await dispatcher.InvokeAsync(() =>
            {
                O.Viewport.SetCameraYaw(initialYaw);
                S.SplashScreen.Hide();
            });
        }
    }


    /// <summary>
    /// Follows the same per-frame rotate, yield, screenshot and progress sequence as
    /// TurntableAsync, using a while loop with a manual index.
    /// </summary>
    internal static async Task Dunes(int totalFrames, string outputPath)
    {
        if (totalFrames <= 0) throw new ArgumentOutOfRangeException(nameof(totalFrames));

        Dispatcher dispatcher = O.Shell.Dispatcher;

        // read initial Yaw on UI thread
        float initialYaw = await dispatcher.InvokeAsync(() => O.Viewport.GetCameraYaw());

        try
        {
            Quaternion startRotation = O.Viewport.TerrainObject.Transform.Rotation;

            int index = 0;
            while (index < totalFrames)
            {
                int capturedIndex = index;

                await await dispatcher.InvokeAsync<Task>(async () =>
                {
                    // 1) Rotation
                    float radians = (float)MathHelper.DegreesToRadians(360f * index / totalFrames);
                    O.Viewport.TerrainObject.Transform.Rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, radians) * startRotation;

                    // 2) UI refresh
                    await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);

                    // 3) Export
                    await Shell.TakeScreenshot($"{outputPath}_{capturedIndex:D04}.png", 1);

                    // 4) Update Progress
                    S.SplashScreen.SetProgress((capturedIndex + 1f) / totalFrames);
                    S.SplashScreen.SetMessage($"Captured {capturedIndex + 1:000} of {totalFrames:000} frames...");
                });

                // Incremented only after the dispatcher work is awaited, so the lambda sees the
                // index of the current frame.
                index++;
            }
            S.SplashScreen.SetMessage("Capture complete!");
        }
        finally
        {
            await dispatcher.InvokeAsync(() =>
            {
                O.Viewport.SetCameraYaw(initialYaw);
                S.SplashScreen.Hide();
            });
        }
    }


    /// <summary>
    /// Only float properties are animated; any other property type does nothing.
    /// </summary>
    internal static void AnimateProperty(Node Node, PropertyInfo Property)
    {
        if (Property.PropertyType == typeof(float))
        {
            Property.GetCustomAttribute<ParameterAttribute>();

            const int iterations = 300;
            const float start = 0.2f;
            const float end = 0.3f;
            // With these constants step is 0.1 / 300, so values run from 0.2 up to about 0.2997
            // and never reach 0.3.
            float step = (end - start) / iterations;

            // Frames go into a per-node folder under the screenshots path, named after the
            // property with a three-digit index.
            string path = $"{Paths.Screenshots}\\{Node.Name}\\";
            Directory.CreateDirectory(path);

            B.Current.RenderCompleted -= SavePropertyFrame;
            B.Current.RenderCompleted += SavePropertyFrame;

            for (int i = 0; i < iterations; i++)
            {
                 // The shared field capturePath names the file that the render-completed handler writes, so
                 // it must be set before B.Render is called.
                 capturePath = $"{path}{Property.Name}_{i:000}.png";
                float newValue = start + (i * step);

                Property.SetValue(Node, newValue);
                Node.InvalidateNode();

                Node.Build();
                B.Render(Node, "Out");
            }

            // Unsubscribed after the loop so later renders no longer write property frames.
            B.Current.RenderCompleted -= SavePropertyFrame;
        }
    }


    internal static void CaptureAllNodes()
    {
        Node[] graph = NodeQueries.NodeArray;

        // A graph with no nodes falls back to the selected node so at least one capture is
        // attempted.
        if (graph.Length == 0) graph = [ProjectSession.SelectedNode];

        List<Node> capturedNodes = new();

        // Each run writes into a new folder named after the document file, with a suffix from
        // 8.RandomChars().
        string location = $"{Paths.Screenshots}\\Sequence_{Path.GetFileNameWithoutExtension(S.Document.FilePath)}_{8.RandomChars()}\\";
        Directory.CreateDirectory(location);

        B.Current.RenderCompleted -= SaveNodeForCaptureAll;
        B.Current.RenderCompleted += SaveNodeForCaptureAll;

        int         i  = 0;
        StringBuilder markdown = new StringBuilder();
        markdown.AppendLine($"# {Path.GetFileNameWithoutExtension(S.Document.FilePath)} - Sequence");
        markdown.AppendLine();

        foreach (Node outputNode in graph)
        {
            // Visits each node followed by its downstream nodes; capturedNodes keeps a node
            // reached from several graph nodes from being captured twice.
            foreach (Node node in (Node[])[outputNode, .. outputNode.GetDownstreamNodes()])
            {
                if (!capturedNodes.Contains(node))
                {
                    string cmd = NodeExtensions.DescribeNode(node, true);
                     // The field capturePath is read by SaveNodeForCaptureAll when the render completes, so
                     // it holds the path of the node being captured at that moment.
                     capturePath = $"{location}_{i:000}_{node.Name}.png";

                    markdown.AppendLine($"## {i:000} {node.Name}\n\n");
                    markdown.AppendLine($"![]({Path.GetFileName(capturePath)})\n");
                    markdown.AppendLine(cmd);

                    // Selection is posted to the graph's dispatcher and not awaited, so the fixed
                    // delays that follow give it time to take effect before moving on.
                    O.Graph.Dispatcher.BeginInvoke(DispatcherPriority.Render, () => O.Graph.Source[node.Id].Select());

                    // These waits block the calling thread for about a second per node in total.
                    Task.Run(() => Task.Delay(500)).Wait();

                    capturedNodes.Add(node);
                    Task.Run(() => Task.Delay(500)).Wait();
                    // Writes the node description next to its image, with the same name and a .txt
                    // extension.
                    File.WriteAllText(capturePath.Replace(".png", ".txt"), cmd);
                    markdown.AppendLine();
                    markdown.AppendLine();
                    i++;
                }
            }
        }
        // The markdown file lists every captured node in order, with its image link and
        // description.
        File.WriteAllText($"{location}\\sequence.md", markdown.ToString());

        B.Current.RenderCompleted -= SaveNodeForCaptureAll;
    }


    private static void SaveNodeForCaptureAll((Map, PoolArray<byte>) output, Node node)
    {
        // Saves to whatever capturePath holds when the render completes, so the name depends on
        // the capture loop having set it first.
        MapExtensions.ToWriteableBitmap(output.Item2, output.Item1.Resolution, 3).SaveAsPng(capturePath);
    }

    private static void SavePropertyFrame((Map, PoolArray<byte>) output, Node node)
    {
        MapExtensions.ToWriteableBitmap(output.Item2, output.Item1.Resolution, 3).SaveAsPng(capturePath);
    }

    private static void Current_RenderCompleted((Map, PoolArray<byte>) output, Node node)
    {
        Thread.Sleep(100);

        // Once Frames events have been counted, further renders change nothing.
        if (CurrentFrame == Frames) return;

        Thread.Sleep(200);
        ((Noise)NodeQueries.NodeMap[440]).Seed += 1;
        CurrentFrame++;

        // Transition is the fraction of frames done, e.g. with Frames 360, the 90th event sets it
        // to 0.25.
        var transitionX = (1f / Frames) * CurrentFrame;

        V.SetVariableValue("Transition", transitionX.ToString());
    }
}
