using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace ValheimDeepWaters
{
    /// <summary>
    /// Shows the tackle box equipped in the utility slot on the player: held in the right
    /// hand while that hand is empty, otherwise carried at the hip.
    /// </summary>
    internal sealed class TackleBoxCarry : MonoBehaviour
    {
        /// <summary>
        /// Either field reference may be null; LateUpdate then reads no utility item, and treats
        /// the right hand as free.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, int> UtilityHash = Fields.Ref<VisEquipment, int>("m_currentUtilityItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> RightHash = Fields.Ref<VisEquipment, int>("m_currentRightItemHash");

        private Player _p;
        private VisEquipment _vis;
        private GameObject _model;
        private TackleBoxes.Tier _tier;
        private float _top, _bottom;
        private Quaternion _turn = Quaternion.identity;

        private void Awake()
        {
            _p = GetComponent<Player>();
            _vis = GetComponent<VisEquipment>();
        }

        private void OnDestroy()
        {
            if (_model != null)
                Destroy(_model);
        }

        private void LateUpdate()
        {
            if (_p == null || _vis == null)
                return;

            // A hash of 0 means the utility slot is empty, so no tier is looked up.
            int hash = UtilityHash != null ? UtilityHash(_vis) : 0;
            var tier = hash != 0 ? TackleBoxes.TierByItemHash(hash) : null;
            // Tiers are compared by reference, so the model is rebuilt only when the equipped tier
            // changes, not every frame.
            if (tier != _tier)
                Rebuild(tier);
            if (_model == null)
                return;

            // The model has no parent, so it does not inherit the player's active state and has to
            // be hidden here.
            bool show = !_p.IsDead() && _p.gameObject.activeInHierarchy;
            if (_model.activeSelf != show)
                _model.SetActive(show);
            if (!show)
                return;

            // With the right hand free (and the player neither attached nor swimming) the
            // box is held in that hand; otherwise it hangs at the hip.
            bool handFree = RightHash == null || RightHash(_vis) == 0;
            bool inHand = handFree && !_p.IsAttached() && !_p.IsSwimming() && _vis.m_rightHand != null;
            Quaternion flat = Quaternion.LookRotation(
                Vector3.ProjectOnPlane(_p.transform.forward, Vector3.up).normalized, Vector3.up);
            if (inHand)
            {
                // Drawn at 75% of its size in the hand.
                const float handScale = 0.75f;
                Transform hand = _vis.m_rightHand;
                _model.transform.localScale = Vector3.one * handScale;

                // The box's up axis runs from the hand toward the forearm; when that points
                // too near level or downward it is eased halfway toward world up.
                Transform forearm = FishingBoatOars.Bone(_p, "RightForeArm");
                Vector3 axis = forearm != null ? (forearm.position - hand.position).normalized : Vector3.up;
                // A dot below 0.2 means the axis is more than about 78° from world up. A level
                // forearm (dot 0) ends up 45° from up.
                if (Vector3.Dot(axis, Vector3.up) < 0.2f)
                    axis = Vector3.Slerp(Vector3.up, axis, 0.5f).normalized;
                // The box faces the player's forward, or the player's right when forward
                // lies along the axis.
                Vector3 upTheBag = Vector3.ProjectOnPlane(flat * Vector3.forward, axis);
                if (upTheBag.sqrMagnitude < 0.0001f)
                    upTheBag = Vector3.ProjectOnPlane(_p.transform.right, axis);
                _model.transform.rotation = Quaternion.LookRotation(upTheBag.normalized, axis) * _turn;
                // The box hangs below the hand with its top just past the palm.
                _model.transform.position = hand.position - axis * (_top * handScale - 0.03f);
            }
            else
            {
                // At the hip, drawn at 55% of its size: to the right of the hips, lowered by
                // about half its height and slightly behind the body.
                const float scale = 0.55f;
                Transform hips = FishingBoatOars.Bone(_p, "Hips");
                Vector3 where = hips != null ? hips.position : _p.transform.position + Vector3.up;
                _model.transform.localScale = Vector3.one * scale;
                _model.transform.rotation = flat * _turn;
                _model.transform.position = where
                    + _p.transform.right * (0.27f)
                    - Vector3.up * ((_top - _bottom) * scale * 0.55f)
                    - _p.transform.forward * 0.02f;
            }
        }

        /// <summary>
        /// _tier is set even when no prefab loads, so a missing prefab is not retried every frame.
        /// </summary>
        private void Rebuild(TackleBoxes.Tier tier)
        {
            if (_model != null)
                Destroy(_model);
            _model = null;
            _tier = tier;
            if (tier == null)
                return;
            var prefab = CustomModels.GetBundlePrefab(tier.ModelKey);
            if (prefab == null)
                return;

            // Instantiated without a parent, which is why OnDestroy has to destroy it with the
            // component.
            _model = Object.Instantiate(prefab);
            _model.name = "VDW_CarriedTackleBox";
            // No colliders or rigidbodies on it - it only follows the player. Skinned
            // renderers keep updating while off screen.
            foreach (var col in _model.GetComponentsInChildren<Collider>(true))
                Destroy(col);
            foreach (var rb in _model.GetComponentsInChildren<Rigidbody>(true))
                Destroy(rb);
            foreach (var smr in _model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                smr.updateWhenOffscreen = true;
            // The model is reset to the origin, unrotated and at unit scale before measuring, so
            // _top and _bottom are offsets from its pivot that LateUpdate scales.
            _model.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            _model.transform.localScale = Vector3.one;

            // The box's top and bottom along its local Y; a box wider in X than in Z is
            // turned a quarter about up so its long side lies along the body.
            Bounds b = TackleBoxes.Bounds(_model);
            _top = b.max.y;
            _bottom = b.min.y;
            // _turn is applied in both poses, in the hand and at the hip.
            _turn = b.size.x > b.size.z ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.identity;
        }
    }
}
