// Stand-in for the game engine: camera, renderers, materials, textures, sprites, fonts and
// sound. Nothing is drawn or heard; every value is kept as data a test can read back.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>An orthographic camera on a 1920x1080 screen; rotation is not taken into account.</summary>
    public class Camera : Behaviour
    {
        public float orthographicSize = 5f;
        public int pixelWidth = 1920;
        public int pixelHeight = 1080;

        public static Camera main
        {
            // Unlike Unity, which picks a camera tagged MainCamera, this gives the first active,
            // enabled camera in the object list, whatever its tag.
            get
            {
                foreach (GameObject go in Engine.objects)
                    if (go.activeInHierarchy && go.GetComponent<Camera>() is Camera cam && cam.enabled) return cam;
                return null;
            }
        }

        float HalfWidth => orthographicSize * pixelWidth / pixelHeight;

        public Vector3 ViewportToWorldPoint(Vector3 viewport)
        {
            Vector3 p = transform.position;
            return new Vector3(p.x + (viewport.x * 2f - 1f) * HalfWidth, p.y + (viewport.y * 2f - 1f) * orthographicSize, p.z + viewport.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 screen) =>
            ViewportToWorldPoint(new Vector3(screen.x / pixelWidth, screen.y / pixelHeight, screen.z));

        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 p = transform.position;
            return new Vector3(((world.x - p.x) / HalfWidth + 1f) / 2f * pixelWidth,
                ((world.y - p.y) / orthographicSize + 1f) / 2f * pixelHeight, world.z - p.z);
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        /// <summary>Any name gives a shader.</summary>
        public static Shader Find(string name) => new Shader { name = name };

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        public Texture mainTexture;

        public Material(Shader shader) { name = shader?.name; }

        public Material(Material source)
        {
            mainTexture = source.mainTexture;
            name = source.name;
            colors = new Dictionary<int, Color>(source.colors);
            floats = new Dictionary<int, float>(source.floats);
        }

        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out Color c) ? c : default;
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out float f) ? f : 0f;
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    /// <summary>Pixels are not kept: nothing is drawn.</summary>
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true) { }

        public void SetPixel(int x, int y, Color color) { }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
    }

    public class Font : Object { }

    public class Renderer : Component
    {
        [SerializeField] Material materialValue;

        /// <summary>Never null: a renderer without one gets a default material.</summary>
        public Material material
        {
            get => materialValue ?? (materialValue = new Material(Shader.Find("Sprites/Default")));
            set => materialValue = value;
        }

        /// <summary>The same material: no per-renderer copy is made here.</summary>
        public Material sharedMaterial => material;

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool flipX;

        /// <summary>The sprite's size in units, scaled, around the object's position.</summary>
        public override Bounds bounds
        {
            // The box is centred on the object's position and ignores the sprite's pivot and any
            // rotation, both of which move or widen the bounds in Unity.
            get
            {
                if (sprite == null) return base.bounds;
                Vector3 s = transform.lossyScale;
                Vector2 size = sprite.rect.size / sprite.pixelsPerUnit;
                return new Bounds(transform.position, new Vector3(size.x * Mathf.Abs(s.x), size.y * Mathf.Abs(s.y), 0f));
            }
        }
    }

    public class LineRenderer : Renderer
    {
        public Vector3[] positions = new Vector3[0];
        public float startWidth = 1f, endWidth = 1f;
        public Color startColor = Color.white, endColor = Color.white;

        public int positionCount
        {
            get => positions.Length;
            set => System.Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public class TrailRenderer : Renderer
    {
        public bool emitting = true;
        public Color startColor = Color.white, endColor = Color.white;
    }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
    }

    /// <summary>Plays nothing: isPlaying holds from Play until Stop, one-shots are counted.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public int priority = 128;
        public float spatialBlend;
        public bool playOnAwake = true;
        public bool isPlaying { get; private set; }
        public int oneShotCount { get; private set; }

        /// <summary>
        /// Unlike Unity, isPlaying does not turn false when a non-looping clip reaches its end;
        /// only Stop clears it.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip clip) => oneShotCount++;

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position)
        {
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.Play();
            Object.Destroy(go, clip.length);
        }
    }
}
