// Stand-in for UnityEngine's particles, animation and audio (ParticleSystem, Animator, AudioSource, AudioClip, AudioMixerGroup): holders that keep what is set and play nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    using UnityEngine.Audio;

    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemTrailMode { PerParticle, Ribbon }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, Mesh = 6, MeshRenderer = 13, SkinnedMeshRenderer = 14 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            /// <summary>
            /// Holds only a constant, unlike Unity's MinMaxCurve, which can also hold curves or a
            /// random range chosen by its mode.
            /// </summary>
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        [Serializable]
        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
        [Serializable]
        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
        }
        [Serializable]
        public class MainModule
        {
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode;
            public MinMaxGradient startColor = Color.white;
            public float startSizeMultiplier = 1f, startSpeedMultiplier = 1f, startLifetimeMultiplier = 1f;
            public bool loop = true;
        }
        [Serializable]
        public class NoiseModule { public bool enabled; public float strengthMultiplier = 1f; }
        [Serializable]
        public class TrailModule { public bool enabled; public ParticleSystemTrailMode mode; public float lifetimeMultiplier = 1f, widthOverTrailMultiplier = 1f; }
        [Serializable]
        public class VelocityOverLifetimeModule
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x, y, z, orbitalX, orbitalY, orbitalZ, orbitalOffsetX, orbitalOffsetY, orbitalOffsetZ, radial;
            public float orbitalXMultiplier, orbitalYMultiplier, orbitalZMultiplier, radialMultiplier;
        }
        [Serializable]
        public class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 boxThickness, position, rotation, scale = Vector3.one;
            public MeshRenderer meshRenderer;
            public SkinnedMeshRenderer skinnedMeshRenderer;
        }
        [Serializable]
        public class EmissionModule
        {
            public bool enabled = true;
            public float rateOverTimeMultiplier = 10f, rateOverDistanceMultiplier;
            public Burst[] bursts = new Burst[0];
            public int burstCount => bursts.Length;
            public int GetBursts(Burst[] bursts) { int n = Math.Min(bursts.Length, this.bursts.Length); Array.Copy(this.bursts, bursts, n); return n; }
            public void SetBursts(Burst[] bursts) => this.bursts = (Burst[])bursts.Clone();
        }

        public MainModule main = new MainModule();
        public NoiseModule noise = new NoiseModule();
        public TrailModule trails = new TrailModule();
        public VelocityOverLifetimeModule velocityOverLifetime = new VelocityOverLifetimeModule();
        public ShapeModule shape = new ShapeModule();
        public EmissionModule emission = new EmissionModule();
        /// <summary>
        /// A settable field that only Play and Stop flip. Unity's isPlaying is read-only and turns
        /// false once a non-looping system finishes, which never happens here.
        /// </summary>
        public bool isPlaying;

        IEnumerable<ParticleSystem> With(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var p in With(withChildren)) p.isPlaying = true; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>
        /// stopBehavior is ignored; with no particles there is nothing for StopEmittingAndClear to
        /// remove.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { foreach (var p in With(withChildren)) p.isPlaying = false; }
        public void Clear() { }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float lengthScale = 2f, velocityScale;
    }

    public class AnimationClip : Object
    {
        public float length;
        // No curves here: sampling poses nothing.
        public void SampleAnimation(GameObject go, float time) { }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = new AnimationClip[0];
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public float speed = 1f;
        /// <summary>
        /// There is one base layer with weight 1, whatever the controller holds, whereas Unity
        /// takes its layers from the assigned controller.
        /// </summary>
        public List<string> layerNames = new List<string> { "Base Layer" };
        public List<float> layerWeights = new List<float> { 1f };
        [SerializeField] Props _p = new Props();
        public int layerCount => layerNames.Count;
        public string GetLayerName(int layerIndex) => layerNames[layerIndex];
        public float GetLayerWeight(int layerIndex) => layerWeights[layerIndex];
        public void SetLayerWeight(int layerIndex, float weight) => layerWeights[layerIndex] = weight;
        public void SetBool(string name, bool value) => _p.Set(name, value);
        public bool GetBool(string name) => _p.Get(name, false);
    }

    [Serializable]
    public class AnimationState { public AnimationClip clip; public string name; public float speed = 1f; }

    public class Animation : Behaviour, System.Collections.IEnumerable
    {
        public List<AnimationState> states = new List<AnimationState>();
        public bool isPlaying;
        public AnimationClip GetClip(string name) => states.Find(s => s.name == name)?.clip;
        public bool Play() => isPlaying = states.Count > 0;
        public bool Play(string animation) => isPlaying = GetClip(animation) != null;
        public System.Collections.IEnumerator GetEnumerator() => states.GetEnumerator();
    }

    public class AudioClip : Object
    {
        public int samples, channels = 1, frequency = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        [SerializeField] float[] _data = new float[0];
        /// <summary>
        /// stream is ignored, and the clip always gets a zeroed buffer of lengthSamples times
        /// channels floats.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples) { Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels)); return true; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public AudioMixerGroup outputAudioMixerGroup;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, time;
        public bool loop;
        public AudioRolloffMode rolloffMode;
        public bool isPlaying;
        /// <summary>
        /// Nothing is heard and time never advances, so isPlaying stays true until Stop even for a
        /// clip that does not loop. Unity's isPlaying turns false when such a clip ends.
        /// </summary>
        public void Play() { isPlaying = clip != null; }
        public void Stop() { isPlaying = false; time = 0f; }
    }
}
