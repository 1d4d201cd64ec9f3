// Stand-in for the Unity engine: time, screen, audio, cameras, canvases, fonts and materials.
// Nothing is rendered or heard; each object keeps the state its callers set and read.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }

        public static float unscaledTime { get; internal set; }

        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; } = 1920;

        public static int height { get; } = 1080;
    }

    public sealed class AudioClip : Object
    {
        private int _lengthSamples;
        private int _frequency;

        public float length => (float)_lengthSamples / _frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, _lengthSamples = lengthSamples, _frequency = frequency };
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }

        public float pitch { get; set; } = 1f;

        // The playback position in seconds; the frame runner moves it by the frame's time times the pitch.
        public float time { get; set; }

        public bool isPlaying { get; private set; }

        public void Play()
        {
            time = 0f;
            isPlaying = clip != null;
        }

        public void Stop()
        {
            time = 0f;
            isPlaying = false;
        }

        internal void Advance(float deltaTime)
        {
            if (!isPlaying)
            {
                return;
            }
            time += deltaTime * pitch;
            if (time >= clip.length)
            {
                Stop();
            }
        }
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => (Camera)Live.Find(o => o is Camera camera && camera.isActiveAndEnabled);
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }

        public int sortingOrder { get; set; }

        public Rect pixelRect => new Rect(0f, 0f, Screen.width, Screen.height);
    }

    public sealed class Font : Object
    {
        // The font families the machine has. The default is the Chinese-capable families a Windows PC
        // ships; a family not in the list comes back as a font with ASCII glyphs only.
        public static List<string> InstalledFamilies { get; } = new List<string>
        {
            "Microsoft YaHei", "Microsoft YaHei UI", "SimHei", "SimSun", "DengXian"
        };

        private readonly bool _coversAll;

        // A font file covers every character.
        public Font(string path)
        {
            name = Path.GetFileNameWithoutExtension(path);
            _coversAll = true;
        }

        private Font(string family, bool coversAll)
        {
            name = family;
            _coversAll = coversAll;
        }

        public bool dynamic => true;

        public bool HasCharacter(char c)
        {
            return _coversAll || c < 128;
        }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            return new Font(fontname, InstalledFamilies.Contains(fontname));
        }

        public static string[] GetOSInstalledFontNames()
        {
            return InstalledFamilies.ToArray();
        }
    }

    public class Texture : Object
    {
    }

    public sealed class Texture2D : Texture
    {
        private readonly int _width;
        private readonly Color[] _pixels;

        public Texture2D(int width, int height)
        {
            _width = width;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            _pixels[y * _width + x] = color;
        }

        // The engine would upload the pixels to the graphics card; there is none here.
        public void Apply()
        {
        }
    }

    public sealed class Shader : Object
    {
        // The shaders the stand-in engine ships.
        private static readonly string[] BuiltIn = { "TextMeshPro/Distance Field", "TextMeshPro/Mobile/Distance Field" };

        public static Shader Find(string name)
        {
            Shader loaded = (Shader)Live.Find(o => o is Shader shader && shader.name == name);
            return loaded ?? (Array.IndexOf(BuiltIn, name) >= 0 ? new Shader { name = name } : null);
        }
    }

    public sealed class Material : Object
    {
        private readonly HashSet<string> _keywords = new HashSet<string>();
        private readonly Dictionary<int, object> _properties = new Dictionary<int, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);

        public void SetColor(int nameID, Color value) => _properties[nameID] = value;

        public void SetFloat(int nameID, float value) => _properties[nameID] = value;

        public void SetTexture(int nameID, Texture value) => _properties[nameID] = value;
    }
}
