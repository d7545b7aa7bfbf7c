using UnityEngine;

namespace ValheimDeepWaters
{
    /// <summary>
    /// Plays an animated model (fish, fly, worm) by its Animator or legacy Animation. A driven model's
    /// playback speed follows its owner's Intensity plus a fading Burst; otherwise it runs its own loop at
    /// normal speed. OnHook switches it to its hooked state (the "OnHook" bool or clip) where it has one.
    /// </summary>
    internal sealed class FishModelAnimator : MonoBehaviour
    {
        public bool Driven;
        public float Intensity;     // 0 drift .. 1 fighting
        public bool OnHook;
        public float Burst;         // a kick on top of Intensity, fading out in about half a second

        private Animator _animator;
        private Animation _animation;
        private bool _hooked;

        private void Start()
        {
            _animator = GetComponentInChildren<Animator>(true);
            _animation = GetComponentInChildren<Animation>(true);
        }

        private void Update()
        {
            // Intensity plus Burst is clamped to 0..1 and mapped onto 0.5..2.5 speed. For example,
            // 0.5 + 0.25 gives 0.75, which plays at 2.0. An undriven model always plays at 1.
            float speed = Driven ? Mathf.Lerp(0.5f, 2.5f, Mathf.Clamp01(Intensity + Burst)) : 1f;
            // The burst decays after this frame's speed is taken, at 0.8 per second, so a 0.4 kick
            // is gone in 0.5 s.
            Burst = Mathf.MoveTowards(Burst, 0f, 0.8f * Time.deltaTime);
            // This is true only on the first frame OnHook is seen. _hooked latches, so clearing
            // OnHook later never unhooks the model.
            bool hookNow = OnHook && !_hooked;
            _hooked |= OnHook;
            if (_animator != null)
            {
                _animator.speed = speed;
                if (hookNow) _animator.SetBool("OnHook", true);
            }
            else if (_animation != null)
            {
                if (hookNow && _animation.GetClip("OnHook") != null) _animation.Play("OnHook");
                // This restarts the default clip whenever nothing is playing, including after a
                // one-shot OnHook clip ends.
                if (!_animation.isPlaying) _animation.Play();
                foreach (AnimationState state in _animation) state.speed = speed;
            }
        }
    }
}
