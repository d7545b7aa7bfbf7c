using UnityEngine;

namespace ValheimDeepWaters
{
    /// <summary>
    /// A placed chum bucket. Its end time is stored on the ZDO; the hover text shows the
    /// buff and the time left, and the bucket sinks and removes itself when the time is up.
    /// </summary>
    internal sealed class ChumBucket : MonoBehaviour, Hoverable
    {
        private ZNetView _nview;
        private Vector3 _start;
        private bool _hasStart;

        public BuffDefinition Def { get; private set; }
        public bool Running => Left() > 3f;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            Def = ChumBuckets.DefFor(gameObject.name.Replace("(Clone)", "").Trim());
        }

        private void OnEnable() => ChumBuckets.Active.Add(this);
        private void OnDisable() => ChumBuckets.Active.Remove(this);

        private float Left()
        {
            if (_nview == null || !_nview.IsValid() || ZNet.instance == null) return 0;
            float end = _nview.GetZDO().GetFloat("vdw_chum_end", 0f);
            return end <= 0 ? 999f : end - (float)ZNet.instance.GetTimeSeconds();
        }

        private void Update()
        {
            if (_nview == null || !_nview.IsValid()) return;
            if (!_hasStart)
            {
                _start = transform.position;
                _hasStart = true;
            }

            float left = Left();

            // spill and sink over the last few seconds, so it doesn't just pop out of existence
            if (left < 3f)
            {
                float t = Mathf.Clamp01(1f - left / 3f);
                transform.position = _start + Vector3.down * t * 0.5f;
            }

            if (left <= 0f && _nview.IsOwner()) _nview.Destroy();
        }

        public string GetHoverText()
        {
            if (Def == null) return "";
            float left = Mathf.Max(0, Left());
            if (left > 900f) return Loc.Text(Def.Name);
            return $"{Loc.Text(Def.Name)}\nChumming the water for {Mathf.FloorToInt(left / 60f)}:{Mathf.FloorToInt(left % 60f):00}";
        }

        public string GetHoverName() => Def == null ? "" : Loc.Text(Def.Name);
        public float GetHoverOffset() => 0f;
    }
}
