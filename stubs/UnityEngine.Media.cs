// Stand-in for the engine's audio, textures and cameras (UnityEngine): clips hold their samples,
// sources play until their clip ends, the microphone's write position advances with the clock,
// and textures encode to and decode from real JPEG (SixLabors.ImageSharp 2.1.13). The camera and
// render targets are plain objects: no renderer draws into them.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        public sealed class PCMReaderCallback
        {
            internal readonly Action<Il2CppStructArray<float>> read;
            private PCMReaderCallback(Action<Il2CppStructArray<float>> read) => this.read = read;
            public static explicit operator PCMReaderCallback(Action<Il2CppStructArray<float>> read) => new(read);
        }
        internal float[] data = [];
        internal PCMReaderCallback reader;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0 : (float)samples / frequency;

        /// <summary>
        /// The stream flag is ignored: every clip, streamed or not, keeps all its samples in a
        /// managed array of lengthSamples times channels floats.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
        {
            AudioClip clip = Create(name, lengthSamples, channels, frequency, stream);
            clip.reader = pcmreadercallback;
            return clip;
        }

        public bool SetData(Il2CppStructArray<float> values, int offsetSamples)
        {
            for (int i = 0; i < values.Length && i < data.Length; i++) data[(offsetSamples * channels + i) % data.Length] = values[i];
            return true;
        }

        /// <summary>Fills the whole buffer from the offset, wrapping round the clip's end.</summary>
        public bool GetData(Il2CppStructArray<float> values, int offsetSamples)
        {
            if (data.Length == 0) return false;
            for (int i = 0; i < values.Length; i++) values[i] = data[(offsetSamples * channels + i) % data.Length];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private bool playing;
        private float started;
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float dopplerLevel { get; set; } = 1;
        public bool bypassReverbZones { get; set; }
        public float reverbZoneMix { get; set; } = 1;
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1;
        public float minDistance { get; set; } = 1;
        public float maxDistance { get; set; } = 500;
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioClip clip { get; set; }
        /// <summary>The last one-shot clip played, with its volume scale.</summary>
        public (AudioClip clip, float volume) oneShot;
        public void Play() { playing = clip != null; started = Time.realtimeSinceStartup; }
        public void Stop() => playing = false;
        /// <summary>
        /// Only the latest clip and scale are remembered; no sound is produced, unlike the engine.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) => oneShot = (clip, volumeScale);
        public bool isPlaying => playing && clip && (loop || Time.realtimeSinceStartup - started < clip.length);
    }

    /// <summary>Each player's microphone: a looping one-second clip whose write position follows the clock.</summary>
    public static class Microphone
    {
        internal sealed class State
        {
            public AudioClip clip; public string device = ""; public float started; public int written;
            public Func<double, float> input = _ => 0f;
        }
        internal static State Own => Stubs.Seat.Current.Get<State>();
        /// <summary>What the player says: a sample for each moment, in seconds since the microphone started.</summary>
        public static Func<double, float> Input { get => Own.input; set => Own.input = value; }

        /// <summary>
        /// Unlike the engine's Microphone.Start, which takes a loop flag and a length in seconds,
        /// this always makes a mono clip of one second (frequency samples) that wraps round.
        /// </summary>
        internal static AudioClip Start(string device, int frequency)
        {
            State s = Own;
            s.device = device; s.started = Time.realtimeSinceStartup; s.written = 0;
            return s.clip = AudioClip.Create(device, frequency, 1, frequency, false);
        }
        public static bool IsRecording(string device) => Own.clip != null && Own.device == device;
        /// <summary>
        /// Samples are made from Input only when this is called, not recorded continuously as in
        /// the engine: at 16000 Hz after 1.5 s, now is 24000, samples up to 23999 are written
        /// (sample 16000 into slot 0) and 8000 is returned.
        /// </summary>
        public static int GetPosition(string device)
        {
            State s = Own;
            if (!IsRecording(device)) return 0;
            int now = (int)((Time.realtimeSinceStartup - s.started) * s.clip.frequency);
            for (; s.written < now; s.written++) s.clip.data[s.written % s.clip.samples] = s.input((double)s.written / s.clip.frequency);
            return now % s.clip.samples;
        }
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum StereoTargetEyeMask { None, Left, Right, Both }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Texture : Object
    {
        internal Color[] pixels = [];
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        protected void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) => Resize(width, height);
        public bool Create() => true;
        public void Release() { }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        /// <summary>
        /// Does nothing, because pixels are read straight from the managed array; in the engine
        /// Apply uploads the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        /// <summary>Copies the active render target, as far as it reaches.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            if (RenderTexture.active is not { } rt) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    if (sx < rt.width && sy < rt.height) SetPixel(destX + x, destY + y, rt.pixels[sy * rt.width + sx]);
                }
        }
        internal void Load(Image<Rgba32> image)
        {
            Resize(image.Width, image.Height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++) { Rgba32 p = image[x, height - 1 - y]; pixels[y * width + x] = new Color(p.R / 255f, p.G / 255f, p.B / 255f, p.A / 255f); }
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToJPG(this Texture2D texture, int quality)
        {
            using var image = new Image<Rgb24>(texture.width, texture.height);
            static byte B(float v) => (byte)Math.Clamp((int)(v * 255 + 0.5f), 0, 255);
            for (int y = 0; y < texture.height; y++)
                for (int x = 0; x < texture.width; x++) { Color c = texture.pixels[y * texture.width + x]; image[x, texture.height - 1 - y] = new Rgb24(B(c.r), B(c.g), B(c.b)); }
            using var stream = new MemoryStream();
            image.SaveAsJpeg(stream, new JpegEncoder { Quality = quality });
            return stream.ToArray();
        }

        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
        {
            try { using var image = Image.Load<Rgba32>(data); texture.Load(image); return true; }
            catch (Exception e) when (e is UnknownImageFormatException or InvalidImageContentException or NotSupportedException or ArgumentException) { return false; }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Only the texture is kept; rect, pivot, pixels per unit, extrude and mesh type are
        /// dropped, so a sprite here carries none of them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => new() { texture = texture };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) => new() { texture = texture };
    }

    public class Camera : Behaviour
    {
        public StereoTargetEyeMask stereoTargetEye { get; set; }
        public float fieldOfView { get; set; }
        public float nearClipPlane { get; set; }
        public float farClipPlane { get; set; }
        public int cullingMask { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public RenderTexture targetTexture { get; set; }
        public float aspect { get; set; }
    }
}
