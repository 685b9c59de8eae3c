// Stand-in for Unity's engine services (application, input, screen, settings, log): no window, no input.
namespace UnityEngine
{
    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;
        public static event Action<bool> focusChanged;
        public static event Action quitting;

        /// <summary>Raises <see cref="quitting"/>; the host running the frame loop ends it there.</summary>
        public static void Quit() => quitting?.Invoke();
    }

    public static class Screen
    {
        public static FullScreenMode fullScreenMode { get; set; }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }

    /// <summary>No input device: no key or button is ever down.</summary>
    public static class Input
    {
        public static Vector3 mousePosition => Vector3.zero;
        public static bool GetKey(KeyCode key) => false;
        public static bool GetKeyDown(KeyCode key) => false;
        public static bool GetMouseButtonDown(int button) => false;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static float fogDensity { get; set; }
        public static Color fogColor { get; set; }
    }

    public static class QualitySettings
    {
        public static void SetQualityLevel(int index) { }
    }

    /// <summary>Nothing is rendered here, so there is nothing to capture.</summary>
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename, int superSize) { }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>A texture's pixels held in memory; the buffer is made on first use.</summary>
    public class Texture2D : Texture
    {
        private readonly int bytesPerPixel;
        private byte[] data;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            bytesPerPixel = 4; // RGBA32 and RFloat both take four bytes a pixel
        }

        private byte[] Data => data ??= new byte[width * height * bytesPerPixel];

        public void LoadRawTextureData(byte[] source)
        {
            if (source.Length < Data.Length)
                throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            Buffer.BlockCopy(source, 0, Data, 0, Data.Length);
        }

        public Span<T> GetPixelData<T>(int mipLevel) where T : struct => System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(Data.AsSpan());

        public void Apply() { }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }
}
