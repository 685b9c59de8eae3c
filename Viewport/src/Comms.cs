/*
 * Drives a Unity terrain viewport from a host process that talks to it over a pipe and shared
 * memory. Pipe text is split on "|" and the first field picks a handler, which runs on Unity's
 * main thread. Heightfield and colour data do not travel in the messages: they are read from named
 * shared arrays, one per resolution, chosen by TerrainSize and BufferIndex. The latest heightfield
 * bytes are kept in lastBytes, and SetColor and DoLookAt read them later, so a 0x03 message is
 * expected before 0x04. Each frame the mouse is raycast against the terrain collider, and clicks
 * are sent back as "hit-" messages.
 */
using System;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Application = UnityEngine.Application;
using Debug = UnityEngine.Debug;
using System.Security.Policy;
using System.Timers;
using SharedMemory;
using UnityEngine.UI;
using Vector3 = UnityEngine.Vector3;
using Color = UnityEngine.Color;
using System.Globalization;
using Viewport2.Assets.Scripts;

public class Comms : MonoBehaviour
{
    /// <summary>
    /// Holds the raw heightfield from the last SetHeightfield call. DoLookAt and the RFloat height
    /// textures read it as 4 bytes per float sample.
    /// </summary>
    private byte[] lastBytes = null;
    /// <summary>
    /// Set by ToggleBusy. While true, LateProcessing skips picking and RealtimeProcessing spins
    /// WaitLight.
    /// </summary>
    private bool waiting = false;
    /// <summary>
    /// Grows by 0.5 each erosion-mode frame. Steps of 0.5 are exact in float, so it reaches 3600
    /// exactly after 7200 frames and the equality reset fires.
    /// </summary>
    private float rottemp = 0f;
    private int targetFPS = 30;

    Vector3 lastPos = Vector3.zero;
    Vector3 lastRot = Vector3.zero;

    PipeService pipe;

    /// <summary>
    /// Index 0..3 holds the 512, 1024, 2048 and 4096 heightfields, named BufferName plus "", "-1",
    /// "-2" and "-4". colorBuffer uses the same names with a "c" added.
    /// </summary>
    private SharedArray<byte>[] buffer;
    private SharedArray<byte>[] colorBuffer;

    /// <summary>
    /// Start replaces this default with the value of a "guid:" command-line argument.
    /// </summary>
    private string BufferName = "GaeaTest";

    /// <summary>
    /// Starts at 512 to match BufferIndex 0. Only ResizeTerrain changes the pair.
    /// </summary>
    private int TerrainSize = 512;
    public float lastHeight = 20f;
    public float terrainObjectSize = 20f;
    /// <summary>
    /// Scales a picked normalised height to metres for MetricText. MakeCollider overwrites it.
    /// </summary>
    public float metricHeight = 2500f;

    private int BufferIndex = 0;

    private void SetHeightfield(string channel)
    {
        // The message field is the resolution, e.g. "1024", which selects buffer[1] before the
        // copy.
        var newsize = Int32.Parse(channel);
        ResizeTerrain(newsize);
        lastBytes = buffer[BufferIndex].ToArray();
    }

    /// <summary>
    /// One preallocated texture per resolution and kind. Each message overwrites one of these
    /// instead of allocating a new texture.
    /// </summary>
    private Texture2D color512;
    private Texture2D color1024;
    private Texture2D color2048;
    private Texture2D color4096;
    private Texture2D height512;
    private Texture2D height1024;
    private Texture2D height2048;
    private Texture2D height4096;
    /// <summary>
    /// Fills the colour and height textures for the current resolution and binds them to both
    /// SURFACE materials.
    /// </summary>
    private void SetColor(string channel)
    {
        try
        {
            // The height texture is taken for the size in effect before this message's size is
            // applied, i.e. the size set by the preceding heightfield message.
            var heightMap = GetTexture(TerrainSize, true);
            heightMap.LoadRawTextureData(lastBytes);

            var newsize = Int32.Parse(channel);
            ResizeTerrain(newsize);
            var src = colorBuffer[BufferIndex].ToArray();

            var colorMap = GetTexture(TerrainSize);

            // The shared colour data is packed RGB, 3 bytes per pixel. Pixel i reads src[3i..3i+2]
            // and gets alpha 255, so a 512 texture has 262144 pixels and consumes 786432 bytes.
            var pos = 0;
            // GetPixelData returns a view onto the texture's own memory, so the writes below take
            // effect once Apply uploads them.
            var pixels = colorMap.GetPixelData<Color32>(0);
            for (var i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(src[pos], src[pos + 1], src[pos + 2], 255);
                pos += 3;
            }

            colorMap.Apply();
            heightMap.Apply();

            // Material 0 gets both albedo and displacement. Material 1 only gets displacement.
            SURFACE.GetComponent<Renderer>().materials[0].SetTexture("_Albedo", colorMap);
            SURFACE.GetComponent<Renderer>().materials[0].SetTexture("_DisplacementTex", heightMap);
            SURFACE.GetComponent<Renderer>().materials[1].SetTexture("_DisplacementTex", heightMap);
        }
        catch (Exception e)
        {
            // Failures are logged locally and reported to the host with an "ex|" prefix plus the
            // channel value.
            Debug.Log(e.Message);
            Debug.Log(e.StackTrace);
            Log("ex|" + channel + "|" + e.Message);
        }
    }



    /// <summary>
    /// Copies the host's mouse settings onto the StrategyCam. Each sensitivity multiplies a base
    /// speed, e.g. zoomSensitivity 2 gives zoomSpeed 6 and panSensitivity 2 gives panSpeed 0.03.
    /// </summary>
    public void SetupMouseInput(bool invert, bool invertZoom, bool altRotate, bool altPan, bool altZoom,
        int rotate, int pan, int zoom, float rotateSensitivity, float panSensitivity, float zoomSensitivity, float inclineSensitivity = 1f, float rotateKeySensitivity = 1f)
    {
        StrategyCam sc = CAMERA.GetComponent<StrategyCam>();

        sc.invertYAxis = invert;
        sc.invertZoom = invertZoom;

        sc.useAltRotate = altRotate;
        sc.useAltPan = altPan;
        sc.useAltZoom = altZoom;

        sc.buttonRotate = rotate;
        sc.buttonPan = pan;
        sc.buttonZoom = zoom;

        sc.zoomSpeed = 3f * zoomSensitivity;
        sc.panSpeed = 0.015f * panSensitivity;
        sc.rotateSpeed = 2f * rotateSensitivity;
        sc.keyInclineSpeedFactor = 0.025f * inclineSensitivity;
        // Both key factors are scaled by inclineSensitivity.
        sc.keyRotateSpeedFactor = 0.005f * inclineSensitivity;

        // useAlt gates the click handlers: when true, a click with either Alt key held sends no
        // hit.
        this.useAlt = altRotate;
    }

    /// <summary>
    /// Runs every Update. In erosion mode it shows the precision cursor, animates the brush and
    /// wait lights, and sends the clicked terrain point to the host.
    /// </summary>
    void RealtimeProcessing()
    {
        if (IsErosionStudioActive)
        {
            Cursor.SetCursor(PrecisionCursor, new Vector2(PrecisionCursor.width / 2f, PrecisionCursor.height / 2f),
                CursorMode.ForceSoftware);
            var ray = CAMERA.ScreenPointToRay(Input.mousePosition);
            if (waiting)
            {
                WaitLight.transform.eulerAngles = new Vector3(90, rottemp, 0);
            }
            rottemp += .5f;
            if (rottemp == 3600)
            {
                rottemp = 0;
            }

            // Raycasts against the terrain's collider, which MakeCollider fills. The cursor is
            // hidden only while it is over the terrain.
            if (Terrain.activeTerrain.GetComponent<Collider>().Raycast(ray, out RaycastHit hit, Mathf.Infinity))
            {
                Cursor.visible = false;
                // The brush spot light sits at a fixed height of 18 above the hit point and spins
                // opposite to WaitLight.
                BrushLight.transform.position = new Vector3(hit.point.x, 18f, hit.point.z);
                BrushLight.transform.eulerAngles = new Vector3(90, -rottemp, 0);
                if ((!(useAlt && (Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.LeftAlt)))) && Input.GetMouseButtonDown(0))
                {
                    WaitLight.transform.position = new Vector3(hit.point.x, 18f, hit.point.z);
                    WaitText.transform.position = new Vector3(hit.point.x, 18f, hit.point.z);
                    // Sends the hit point in Vector3's text form after "hit-". WaitLight and
                    // WaitText are first moved over the point.
                    pipe.Send("hit-" + hit.point.ToString());
                }
            }
            else
            {
                Cursor.visible = true;
            }
        }
        else
        {
            Cursor.visible = true;
        }
    }

    /// <summary>
    /// Runs every LateUpdate and handles camera hotkeys and the picking mode that shows the height
    /// under the mouse.
    /// </summary>
    void LateProcessing()
    {
        if (Input.GetKeyDown(KeyCode.Home))
        {
            // Home copies the strategy camera's pose onto the free-roam camera, so switching
            // cameras keeps the view.
            GHOSTCAM.gameObject.transform.eulerAngles = CAMERA.gameObject.transform.eulerAngles;
            GHOSTCAM.gameObject.transform.position = CAMERA.gameObject.transform.position;
        }

        if (Input.GetKeyDown(KeyCode.Space))
        {
            DoLookAt();
        }

        if (IsPickingActive && !waiting)
        {
            Cursor.SetCursor(PrecisionCursor, new Vector2(PrecisionCursor.width / 2f, PrecisionCursor.height / 2f),
                CursorMode.ForceSoftware);
            var ray = CAMERA.ScreenPointToRay(Input.mousePosition);

            if (Terrain.activeTerrain.GetComponent<Collider>().Raycast(ray, out RaycastHit hit, Mathf.Infinity))
            {
                // Maps world x and z to 0..1, assuming the terrain spans -10..10. A hit at x 0, z
                // 10 gives mousex 0.5 and mousey 0, because the z axis is flipped.
                var mousex = (hit.point.x + 10) / 20;
                var mousey = 1 - ((hit.point.z + 10) / 20);

                if (colliderSrc != null)
                {
                    // Samples the 512×512 collider data. At the centre, (int)(0.5×511) = 255, so
                    // the index is 255×512+255 = 130815. A value of 0.5 with metricHeight 2500
                    // shows 1250.0 m.
                    var mousevalue = colliderSrc[(int)(mousey * 511) * 512 + (int)(mousex * 511)];
                    MetricText.GetComponent<Text>().text = (mousevalue * metricHeight).ToString("###,##0.0") + " m";
                }

                if (Input.GetMouseButtonDown(0) && !waiting)
                {
                    if (!(useAlt && (Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.LeftAlt))))
                    {
                        
                        // A click while not busy sends the hit, and WaitGroup moves over the point
                        // at height 20.
                        pipe.Send("hit-" + hit.point.ToString());
                        WaitGroup.transform.position = new Vector3(hit.point.x, 20, hit.point.z);
                    }
                }
            }
            else
            {
                if (IsPickingActive)
                {
                    // Off the terrain, the readout resets to "0.0 m".
                    MetricText.GetComponent<Text>().text = "0.0 m";
                }

                Cursor.visible = true;
            }
        }
        else
        {
            Cursor.visible = true;
        }
    }

    /// <summary>
    /// Sets the StrategyCam's initial look-at height from the highest sampled terrain value. Only
    /// every 64th float is read, so the result can sit below the true peak.
    /// </summary>
    private void DoLookAt()
    {
        float[] flat = new float[lastBytes.Length / 4];
        // Reinterprets the heightfield bytes as floats, e.g. 1048576 bytes become 262144 samples.
        Buffer.BlockCopy(lastBytes, 0, flat, 0, lastBytes.Length);
        // Starts at 0, so a terrain with only negative samples gives a look-at height of 0.
        double highest = 0;
        for (int i = 0; i < flat.Length; i += 64)
        {
            highest = Math.Max(highest, flat[i]);
        }

        // A peak of 0.4 with terrainObjectSize 20 gives a look-at point of (0, 8, 0).
        CAMERA.GetComponent<StrategyCam>().initialLookAt = new Vector3(0, (float)highest*terrainObjectSize, 0);
    }

    /// <summary>
    /// Start must finish before the host's messages can be handled: it opens the shared arrays,
    /// creates the pipe, and allocates the textures they fill.
    /// </summary>
    void Start()
    {
        CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("en-US");
        Application.targetFrameRate = 30;
        Screen.fullScreenMode = FullScreenMode.MaximizedWindow;
        Application.focusChanged += (f) => FocusRect.SetActive(f);
        var argList = System.Environment.GetCommandLineArgs();
        if (argList.Any(c => c.Contains("guid:")))
        {
            // An argument such as "guid:X" sets BufferName to "X", and all eight shared-array
            // names derive from it.
            BufferName = argList.First(c => c.Contains("guid:")).Replace("guid:", "");
        }

        // Attaches to the eight shared arrays by name. The four heightfield buffers and four
        // colour buffers are indexed the same way as BufferIndex.
        buffer = new SharedArray<byte>[]
        {
            new SharedArray<byte>(BufferName),
            new SharedArray<byte>(BufferName + "-1"),
            new SharedArray<byte>(BufferName + "-2"),
            new SharedArray<byte>(BufferName + "-4"),
        };

        colorBuffer = new SharedArray<byte>[]
        {
            new SharedArray<byte>(BufferName + "-c"),
            new SharedArray<byte>(BufferName + "-1c"),
            new SharedArray<byte>(BufferName + "-2c"),
            new SharedArray<byte>(BufferName + "-4c"),
        };

        try
        {
            var port = 3363;
            if (argList.Any(c => c.Contains("port:")))
            {
                // TryParse sets port to 0 when the text after "port:" is not a number. Without the
                // argument, the port stays 3363.
                Int32.TryParse(argList.First(c => c.Contains("port:")).Replace("port:", ""), out port);
            }

            // Pipe creation failures are swallowed, in which case pipe stays null.
            pipe = new PipeService(port, 1024);
            pipe.OnRead += Pipe_OnRead;
        }
        catch (Exception)
        {
        }

        // The shared arrays are closed when the application quits.
        Application.quitting += ReleaseBuffers;

        MakeTextures();
    }

    public void SetSpeed(float speed)
    {
        var c = GHOSTCAM.GetComponent<GhostFreeRoamCamera>();
        c.initialSpeed = speed;
    }

    void Update()
    {
        RealtimeProcessing();
    }

    void LateUpdate()
    {
        LateProcessing();
    }

    /// <summary>
    /// Splits an incoming message and queues its handler onto Unity's main thread, because Unity
    /// objects may only be touched there.
    /// </summary>
    private void Pipe_OnRead(string text)
    {
        // Commas become dots before the split, so decimal commas parse as dots. RemoveEmptyEntries
        // drops empty fields, which shifts the later indices.
        var raw = text.Replace(",", ".").Split(new[] { "|" }, StringSplitOptions.RemoveEmptyEntries);

        if (IsVerbose)
        {
            // Verbose mode logs every message except the frequent progress, heightfield and colour
            // codes.
            if (raw[0] != "0x26" && raw[0] != "0x28" && raw[0] != "0x27" && raw[0] != "0x03" && raw[0] != "0x04")
            {
                Log(text);
            }
        }

        // This try covers only splitting, logging and queueing. The queued action runs later on
        // the main thread, outside it.
        try
        {
            UnityMainThreadDispatcher.Instance().Enqueue(() =>
            {
                switch (raw[0])
                {
                    case "0x01": // Heartbeat
                        // Heartbeat: answered immediately with "0x02".
                        this.pipe.Send("0x02");
                        break;
                    case "0x03": // SetHeightfield
                        SetHeightfield(raw[1]);
                        break;
                    case "0x04": // SetColormap
                        SetColor(raw[1]);
                        break;
                    case "0x05": // Exit
                        CleanExit();
                        break;
                    case "0x22": // Skybox
                        SetSkyBox(Convert.ToInt32(raw[1]));
                        break;
                    case "0x06": // Resize Terrain
                        ResizeTerrain(Convert.ToInt32(raw[1]));
                        break;
                    case "0x30": // Mouse Input
                        SetupMouseInput(raw[1] == "1", raw[2] == "1", raw[3] == "1", raw[4] == "1", raw[5] == "1",
                            int.Parse(raw[6]), int.Parse(raw[7]), int.Parse(raw[8]), float.Parse(raw[9]),
                            float.Parse(raw[10]), float.Parse(raw[11]), 1f, 1f);
                        break;
                    case "3x01": // Environment
                        SetSkyColor(float.Parse(raw[1], CultureInfo.InvariantCulture), float.Parse(raw[2], CultureInfo.InvariantCulture),
                            float.Parse(raw[3], CultureInfo.InvariantCulture));
                        break;
                    case "1x02": // Screenshot
                        TakeScreenshot(raw[1], Int32.Parse(raw[2]), raw[3] == "1");
                        break;
                    case "1x03": // Thumbnail
                        TakeThumbnailScreenshot(raw[1]);
                        break;
                    case "0x13": // IsBusy
                        ToggleBusy(raw[1] == "1");
                        break;
                    case "0x17":
                        break;
                    case "0x14": // IsErosion
                        ToggleErosionStudio(raw[1] == "1");
                        break;
                    case "0x09":
                        SetFog(float.Parse(raw[1]), float.Parse(raw[2]), float.Parse(raw[3]), float.Parse(raw[4]));
                        break;
                    case "0x18":
                        // The message carries altitude first and azimuth second, so the fields are
                        // passed in swapped order.
                        SetSunPosition(float.Parse(raw[2], CultureInfo.InvariantCulture), float.Parse(raw[1], CultureInfo.InvariantCulture));
                        break;
                    case "2x04": // Precision
                        TogglePrecisionCursor(raw[1] == "1");
                        break;
                    case "0x20":
                        SetTerrainHeight(float.Parse(raw[1], CultureInfo.InvariantCulture));
                        break;
                    case "0x23":
                        MakeCollider(float.Parse(raw[1]));
                        break;
                    case "0x24":
                        SetOptimization(int.Parse(raw[1]));
                        break;
                    case "0x25":
                        SetQuality(int.Parse(raw[1]));
                        break;
                    case "0x26":
                        SetProgress(float.Parse(raw[1], CultureInfo.InvariantCulture));
                        break;
                    case "0x27":
                        SetTotalProgress(float.Parse(raw[1], CultureInfo.InvariantCulture));
                        break;
                    case "0x29":
                        SetBrush(raw);
                        break;
                    case "2x03":
                        ToggleDecorations(int.Parse(raw[1]), int.Parse(raw[2]));
                        break;
                    case "2x05":
                        ToggleTiling(raw[1] == "1");
                        break;
                    case "3x02":
                        Animate(int.Parse(raw[1]), float.Parse(raw[2]));
                        break;
                    case "0x12":
                        EnableCamera(raw[1] == "1");
                        break;
                    case "2x02": // GetCamera
                        GetCamera();
                        break;
                    case "2x01": // SetCamera
                        SetCamera(raw);
                        break;
                    default:
                        break;
                }
            });
        }
        catch (Exception e)
        {
            Log("uex|" + (text ?? "null") + "|" + e.Message + e.StackTrace);
        }
    }

    /// <summary>
    /// Shows or hides the wait indicator and sets the flag that blocks picking.
    /// </summary>
    private void ToggleBusy(bool v)
    {
        WaitGroup.gameObject.SetActive(v);
        waiting = v;
    }

    /// <summary>
    /// true selects the strategy camera. false selects the free-roam camera together with its
    /// Speeder object.
    /// </summary>
    private void EnableCamera(bool enabled)
    {
        if (enabled)
        {
            CAMERA.gameObject.SetActive(true);
            GHOSTCAM.gameObject.SetActive(false);
            Speeder.gameObject.SetActive(false);
        }
        else
        {
            CAMERA.gameObject.SetActive(false);
            GHOSTCAM.gameObject.SetActive(true);
            Speeder.gameObject.SetActive(true);
        }
    }

    private void GetCamera()
    {
        var x = CAMERA.gameObject.GetComponent<StrategyCam>().GetValues();
        // Replies "2x02" followed by six "|"-separated values, the same six fields SetCamera reads
        // from raw[1..6].
        pipe.Send("2x02" + "|" + x[0] + "|" + x[1] + "|" + x[2] + "|" + x[3] + "|" + x[4] + "|" + x[5]);
    }

    private void SetFog(float density, float r, float g, float b)
    {
        // The host's density is scaled down, e.g. 1 becomes 0.05.
        RenderSettings.fogDensity = density * 0.05f;
        RenderSettings.fogColor = new Color(r, g, b);
    }

    private void SetCamera(string[] raw)
    {
        CAMERA.gameObject.GetComponent<StrategyCam>().ApplyValues(new float[]
        {
            float.Parse(raw[1]), float.Parse(raw[2]), float.Parse(raw[3]),
            float.Parse(raw[4]), float.Parse(raw[5]), float.Parse(raw[6])
        });
    }

    /// <summary>
    /// Mode 1 enables the sky and post cameras and fog. The main cameras then don't clear, so the
    /// sky render shows through. Any other mode clears to the solid colour set by SetSkyColor.
    /// </summary>
    private void SetSkyBox(int v)
    {
        SKYCAM.gameObject.SetActive(v == 1);
        POSTCAM.gameObject.SetActive(v == 1);
        CAMERA.clearFlags = v == 1 ? CameraClearFlags.Nothing : CameraClearFlags.SolidColor;
        GHOSTCAM.clearFlags = v == 1 ? CameraClearFlags.Nothing : CameraClearFlags.SolidColor;
        RenderSettings.fog = v == 1;
    }

    private void SetSkyColor(float r, float g, float b)
    {
        CAMERA.backgroundColor = new Color(r, g, b);
    }

    private void ToggleDecorations(int type, int value)
    {
        switch (type)
        {
            case 0:
                DecoGrid.SetActive(value == 1);
                break;
            case 1:
                DecoCompass.SetActive(value == 1);
                break;
            default:
                break;
        }
    }

    public void SetSunPosition(float azimuth, float altitude)
    {
        Sunlight.transform.localEulerAngles = new Vector3(altitude, azimuth, 0);
    }

    /// <summary>
    /// A height of 0.5 gives lastHeight 10, a 20×10×20 terrain, and a displacement of 1.0 on both
    /// materials.
    /// </summary>
    private void SetTerrainHeight(float height)
    {
        lastHeight = terrainObjectSize*height;
        Terrain.activeTerrain.terrainData.size =
            new Vector3(terrainObjectSize, lastHeight, terrainObjectSize);
        Terrain.activeTerrain.Flush();

        SURFACE.GetComponent<Renderer>().materials[0].SetFloat("_Displacement", height * 2);
        SURFACE.GetComponent<Renderer>().materials[1].SetFloat("_Displacement", height * 2);
    }

    private void SetOptimization(int quality)
    {
        // Levels 1..3 select meshes of 1024 to 4096. Any other value falls back to 512, and the
        // mesh is rebuilt.
        ProcGen gen = SURFACE.GetComponent<ProcGen>();

        switch (quality)
        {
            case 1:
                gen.Resolution = PreviewResolution.xy1024;
                break;
            case 2:
                gen.Resolution = PreviewResolution.xy2048;
                break;
            case 3:
                gen.Resolution = PreviewResolution.xy4096;
                break;
            default:
                gen.Resolution = PreviewResolution.xy512;
                break;
        }

        gen.ChangeMesh();
    }

    /// <summary>
    /// Levels 0..3 also set the frame rate: 20, 30, 60, 60. Other levels keep the previous
    /// targetFPS.
    /// </summary>
    private void SetQuality(int quality)
    {
        QualitySettings.SetQualityLevel(quality);

        switch (quality)
        {
            case 0:
                targetFPS = 20;
                break;
            case 1:
                targetFPS = 30;
                break;
            case 2:
                targetFPS = 60;
                break;
            case 3:
                targetFPS = 60;
                break;
        }
        Application.targetFrameRate = targetFPS;
    }

    /// <summary>
    /// Always read from buffer[0] as 512×512 = 262144 floats, whatever the current BufferIndex.
    /// </summary>
    private float[] colliderSrc;
    /// <summary>
    /// Rebuilds the terrain collider from the 512 heightfield and records metricHeight for picking
    /// readouts.
    /// </summary>
    private void MakeCollider(float height)
    {
        metricHeight = height;
        colliderSrc = GetFloats(buffer[0].ToArray(), 262144);
        // Unity heightmaps are 2^n+1 square. Rows are flipped, so source row 0 lands in row 512,
        // and rows 1..512 and columns 0..511 get filled.
        var heights = new float[513, 513];
        for (var i = 0; i < 512; i++)
        {
            for (var j = 0; j < 512; j++)
            {
                heights[512-i, j] = colliderSrc[i * 512 + j];
            }
        }

        // patch odd values
        for (int i = 0; i < 513; i++)
        {
            heights[0, i] = heights[1, i];
            heights[i, 0] = heights[i, 1];
        }

        // Full LOD keeps the collider at full resolution. The terrain is not drawn, so only the
        // SURFACE displacement is visible.
        Terrain.activeTerrain.heightmapMaximumLOD = 0;
        Terrain.activeTerrain.terrainData.SetHeights(0, 0, heights);
        Terrain.activeTerrain.Flush();
        Terrain.activeTerrain.drawHeightmap = false;
    }

    /// <summary>
    /// byteArray must hold at least sizeOfArray×4 bytes. Buffer.BlockCopy throws otherwise.
    /// </summary>
    float[] GetFloats(byte[] byteArray, int sizeOfArray)
    {
        var flat = new float[sizeOfArray];
        Buffer.BlockCopy(byteArray, 0, flat, 0, sizeOfArray * 4);
        return flat;
    }

    /// <summary>
    /// An unchanged size returns early. Sizes other than 1024, 2048 and 4096 still set TerrainSize
    /// but use index 0, e.g. 300 reads the 512 buffers and, through GetTexture's default, the 512
    /// textures.
    /// </summary>
    private void ResizeTerrain(int newsize)
    {
        if (TerrainSize == newsize) return;
        TerrainSize = newsize;
        switch (newsize)
        {
            case 1024:
                BufferIndex = 1;
                break;
            case 2048:
                BufferIndex = 2;
                break;
            case 4096:
                BufferIndex = 3;
                break;
            default:
                BufferIndex = 0;
                break;
        }
    }

    private void MakeTextures()
    {
        // Colour textures are sRGB RGBA32 and height textures are linear RFloat, at 4 bytes per
        // pixel each. The eight textures total about 170 MiB, including 64 MiB for each 4096 one.
        color512 = new Texture2D(512, 512, TextureFormat.RGBA32, false, false);
        color512.wrapMode = TextureWrapMode.Clamp;
        color1024 = new Texture2D(1024, 1024, TextureFormat.RGBA32, false, false);
        color1024.wrapMode = TextureWrapMode.Clamp;
        color2048 = new Texture2D(2048, 2048, TextureFormat.RGBA32, false, false);
        color2048.wrapMode = TextureWrapMode.Clamp;
        color4096 = new Texture2D(4096, 4096, TextureFormat.RGBA32, false, false);
        color4096.wrapMode = TextureWrapMode.Clamp;

        height512 = new Texture2D(512, 512, TextureFormat.RFloat, false, true);
        height512.wrapMode = TextureWrapMode.Clamp;
        height1024 = new Texture2D(1024, 1024, TextureFormat.RFloat, false, true);
        height1024.wrapMode = TextureWrapMode.Clamp;
        height2048 = new Texture2D(2048, 2048, TextureFormat.RFloat, false, true);
        height2048.wrapMode = TextureWrapMode.Clamp;
        height4096 = new Texture2D(4096, 4096, TextureFormat.RFloat, false, true);
        height4096.wrapMode = TextureWrapMode.Clamp;
    }

    /// <summary>
    /// Unknown scales fall back to the 512 textures, matching ResizeTerrain's buffer fallback.
    /// </summary>
    private Texture2D GetTexture(int scale, bool isTerrain = false)
    {
        if (isTerrain)
        {
            switch (scale)
            {
                case 512:
                    return height512;
                case 1024:
                    return height1024;
                case 2048:
                    return height2048;
                case 4096:
                    return height4096;
                default:
                    return height512;
            }
        }
        switch (scale)
        {
            case 512:
                return color512;
            case 1024:
                return color1024;
            case 2048:
                return color2048;
            case 4096:
                return color4096;
            default:
                return color512;
        }
    }

    /// <summary>
    /// Tiling draws the textures at scale 2 with Repeat wrapping, showing 2×2 copies. Turning it
    /// off restores scale 1 and Clamp.
    /// </summary>
    private void ToggleTiling(bool val)
    {
        var v = val ? 2 : 1;
        SURFACE.GetComponent<Renderer>().materials[0].SetTextureScale("_Albedo", new Vector2(v, v));
        SURFACE.GetComponent<Renderer>().materials[0].SetTextureScale("_DisplacementTex", new Vector2(v, v));
        SURFACE.GetComponent<Renderer>().materials[1].SetTextureScale("_DisplacementTex", new Vector2(v, v));
        // Only the current resolution's textures change wrap mode. The others keep theirs until
        // tiling is toggled again at that size.
        GetTexture(TerrainSize).wrapMode = val ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
        GetTexture(TerrainSize, true).wrapMode = val ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
    }

    /// <summary>
    /// Type 0 rotates SURFACE about Y by rot degrees. Type 1 moves it to z = rot. Any other type is
    /// ignored.
    /// </summary>
    private void Animate(int animType, float rot)
    {
        if (animType == 0)
        {
            SURFACE.gameObject.transform.eulerAngles = new Vector3(0, rot, 0);
        }

        if (animType == 1)
        {
            SURFACE.gameObject.transform.position = new Vector3(0, .001f, rot);
        }
    }

    /// <summary>
    /// Picking mode unlocks the cursor, uses the software precision cursor and shows the height
    /// readout. Turning it off restores the default cursor.
    /// </summary>
    private void TogglePrecisionCursor(bool b)
    {
        IsPickingActive = b;
        if (b)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.SetCursor(PrecisionCursor, new Vector2(PrecisionCursor.width / 2f, PrecisionCursor.height / 2f),
                CursorMode.ForceSoftware);
            MetricText.SetActive(true);
        }
        else
        {
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            MetricText.SetActive(false);
        }
    }

    private void ToggleErosionStudio(bool b)
    {
        IsErosionStudioActive = b;
        if (b)
        {
            Cursor.SetCursor(PrecisionCursor, new Vector2(PrecisionCursor.width / 2f, PrecisionCursor.height / 2f),
                CursorMode.Auto);
            // Entering erosion mode forces quality level 2, which also sets the frame rate to 60.
            SetQuality(2);
        }
        else
        {
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        }

        BrushLight.SetActive(b);
    }

    /// <summary>
    /// flat[1] names the brush cookie, and an unknown name keeps the previous one. flat[2] is a
    /// size: 6 gives a 30° spot and a 31.5° wait light. flat[3..5] give the colour.
    /// </summary>
    private void SetBrush(string[] flat)
    {
        Light light = BrushLight.GetComponent<Light>();
        switch (flat[1])
        {
            case "Standard":
                light.cookie = CkStandard;
                break;
            case "Heavy":
                light.cookie = CkHeavy;
                break;
            case "Wide":
                light.cookie = CkWide;
                break;
            case "RocksSmall":
                light.cookie = CkRocksSmall;
                break;
            case "RocksLarge":
                light.cookie = CkRocksLarge;
                break;
            case "Sedimentary":
                light.cookie = CkSedimentary;
                break;
            default:
                break;
        }

        light.spotAngle = 5f * float.Parse(flat[2], CultureInfo.InvariantCulture);
        WaitLight.GetComponent<Light>().spotAngle = light.spotAngle + 1.5f;
        light.color = new Color(float.Parse(flat[3], CultureInfo.InvariantCulture), float.Parse(flat[4], CultureInfo.InvariantCulture), float.Parse(flat[5], CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// A progress of 0 hides the bar. Any other value shows it.
    /// </summary>
    private void SetProgress(float progress)
    {
        ProgressBar.SetActive(progress != 0);
        ProgressBar.GetComponent<Slider>().value = progress;
    }

    private void SetTotalProgress(float progress)
    {
        TotalProgressBar.SetActive(progress != 0);
        TotalProgressBar.GetComponent<Slider>().value = progress;
    }

    /// <summary>
    /// Hides both progress bars so they are not captured. The next progress message shows them
    /// again. Alpha captures go through ScreenshotTool, and other captures go through ScreenCapture
    /// with supersize factor super.
    /// </summary>
    private void TakeScreenshot(string path, int super=1, bool alpha = false)
    {
        ProgressBar.SetActive(false);
        TotalProgressBar.SetActive(false);

        if (alpha)
        {
            CAMERA.GetComponent<ScreenshotTool>().SaveScreenshot(path, super);
        }
        else
        {
            ScreenCapture.CaptureScreenshot(path, super);
        }
    }

    private void TakeThumbnailScreenshot(string path)
    {
        CAMERA.GetComponent<ScreenshotTool>().SaveThumbnail(path);
    }

    /// <summary>
    /// Errors go to the Unity log and to the host as "0x00|" messages.
    /// </summary>
    private void Log(string text)
    {
        Debug.LogError(text);
        pipe.Send("0x00|" + text);
    }

    static void CleanExit()
    {
        Application.Quit();
    }

    // Disposal
    private void ReleaseBuffers()
    {
        // Each buffer is null-checked before Close and Dispose.
        foreach (var b in this.buffer)
        {
            b?.Close();
            b?.Dispose();
        }

        foreach (var b in this.colorBuffer)
        {
            b?.Close();
            b?.Dispose();
        }
    }

    /// <summary>
    /// Set by the 0x14 and 2x04 messages. They choose which of the two per-frame handlers acts on
    /// the mouse.
    /// </summary>
    public bool IsErosionStudioActive = false;
    public bool IsPickingActive = false;

    public bool WasErosionStudioActive = false;



    /// <summary>
    /// SURFACE needs a Renderer with two materials and a ProcGen component, and CAMERA needs
    /// StrategyCam and ScreenshotTool.
    /// </summary>
    [Header("Scene Objects")]
    public GameObject SURFACE;
    public Camera CAMERA;
    public Camera GHOSTCAM;
    public Camera SKYCAM;
    public Camera POSTCAM;
    public GameObject FocusRect;
    public GameObject DecoGrid;
    public GameObject DecoCompass;
    public GameObject BrushLight;
    public GameObject WaitGroup;
    public GameObject WaitLight;
    public GameObject WaitText;
    public GameObject Sunlight;
    public GameObject ProgressBar;
    public GameObject TotalProgressBar;
    public GameObject MetricText;

    public GameObject Speeder;

    [Header("Options")]
    public bool IsVerbose = false;
    public bool useAlt = false;

    /// <summary>
    /// The Ck textures are light cookies that SetBrush assigns to BrushLight.
    /// </summary>
    [Header("Cursors")]
    public Texture2D BusyCursor;
    public Texture2D CkHeavy;
    public Texture2D CkRocksLarge;
    public Texture2D CkRocksSmall;
    public Texture2D CkSedimentary;
    public Texture2D CkStandard;
    public Texture2D CkWide;
    public Texture2D PrecisionCursor;
}
