using System.Collections.Generic;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>Reads what the player is doing with the reel, sample by sample, and
/// says what kind of retrieve it adds up to.
///
/// Most styles come from two signals that are always on: is the reel turning,
/// and how hard. Twitches are reported separately, from the rod.</summary>
sealed class RetrieveTracker
{
    const float TwitchWindow = 3f;   // twitches this fresh add up to a twitch cadence
    const float StopGoWindow = 4.5f; // pauses this fresh add up to stop-and-go
    const float MinPause = 0.35f;    // shorter is not a pause
    const float MaxPause = 2f;       // longer is not a stop-and-go pause

    readonly List<float> _twitches = new List<float>();
    readonly List<float> _pauses = new List<float>();
    bool _wasReeling;
    float _stoppedAt = -100f;
    float _reelShare; // 0 = not winding, 1 = winding steadily
    float _level;
    bool _fast;

    public void Twitch(float now) => _twitches.Add(now);

    public void Update(bool reeling, bool fast, float level, float now, float dt)
    {
        _reelShare = Mathf.MoveTowards(_reelShare, reeling ? 1f : 0f, dt / 2f);
        if (reeling)
        {
            _level = level;
            _fast = fast;
            if (!_wasReeling)
            {
                float pause = now - _stoppedAt;
                if (pause >= MinPause && pause <= MaxPause) _pauses.Add(now);
            }
        }
        else if (_wasReeling)
        {
            _stoppedAt = now;
        }
        _wasReeling = reeling;
        _twitches.RemoveAll(t => now - t > TwitchWindow);
        _pauses.RemoveAll(t => now - t > StopGoWindow);
    }

    /// <summary>Twitches outweigh pauses. Twitching with the reel mostly still
    /// is a Hop; with the reel turning it is a Twitch.</summary>
    public RetrieveStyle Style(float now, float stillAfter)
    {
        if (_twitches.Count >= 2)
            return _reelShare < 0.25f ? RetrieveStyle.Hop : RetrieveStyle.Twitch;
        if (_pauses.Count >= 2) return RetrieveStyle.StopAndGo;
        // Nothing confirmed: either the lure has been left alone, or the reel is
        // being turned and the speed says which kind it is
        if (!_wasReeling && now - _stoppedAt > stillAfter
            && (_twitches.Count == 0 || now - _twitches[_twitches.Count - 1] > stillAfter))
            return RetrieveStyle.None;
        if (_fast || _level >= 0.85f) return RetrieveStyle.Burn;
        return _level < 0.45f ? RetrieveStyle.SlowRoll : RetrieveStyle.Steady;
    }
}
