// Stand-in for Unity's post-processing stack v2: a layer that hands out its effects' settings, and the lens distortion's settings.
namespace UnityEngine.Rendering.PostProcessing;

public sealed class FloatParameter
{
    public float value;
}

public sealed class BoolParameter
{
    public bool value;
}

public abstract class PostProcessEffectSettings : Object
{
    public BoolParameter enabled = new();
}

public sealed class LensDistortion : PostProcessEffectSettings
{
    public FloatParameter intensity = new(), intensityX = new() { value = 1f }, intensityY = new() { value = 1f },
        centerX = new(), centerY = new(), scale = new() { value = 1f };
}

public sealed class PostProcessLayer : MonoBehaviour
{
    public bool haveBundlesBeenInited = true;
    public readonly Dictionary<Type, PostProcessEffectSettings> settings = new();

    // An effect that the layer lacks throws KeyNotFoundException.
    public T GetSettings<T>() where T : PostProcessEffectSettings => (T)settings[typeof(T)];
}
