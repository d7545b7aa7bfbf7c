/*
 * Attaches to shelter prefabs: in Awake it finds its shelter kind by KindName, applies the Igloo
 * or ShipTent dressing, and hooks the piece's destruction, while OnEnable and OnDisable keep a
 * shared static list of live instances. For a kind with a fire, Start on the owning client spawns
 * a vanilla fire_pit once and stores that fire's ZDO id on the shelter's ZDO. TakeDownFire later
 * reads the id back to remove that fire. Timers set in Awake drive a one-shot diagnostic report in
 * Update and a removal log in OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Managers;

namespace ValheimDeepWaters
{
    internal sealed class IceShelter : MonoBehaviour
    {
        public IceShelters.Kind Kind;

        // Every enabled instance in the world.
        internal static readonly List<IceShelter> Instances = new List<IceShelter>();

        public string KindName = "";

        // One report per kind and state (ghost or placed) for the session.
        private static readonly HashSet<string> Reported = new HashSet<string>();

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // When no kind's Prefab equals KindName, Kind stays null, and Start checks for that
            // before placing any fire.
            Kind = IceShelters.All.FirstOrDefault(k => k.Prefab == KindName);

            WearNTear wnt = GetComponent<WearNTear>();
            if (wnt != null)
            {
                // The fire is tied to WearNTear's destroyed callback rather than to OnDestroy, so
                // it is removed when the piece is destroyed and not whenever this object is torn
                // down.
                wnt.m_onDestroyed += TakeDownFire;
            }

            if (Kind == IceShelters.Igloo)
            {
                IceShelters.UseVanillaMaterials(gameObject);
            }

            if (Kind == IceShelters.ShipTent)
            {
                IceShelters.AddDragonHeads(gameObject);
            }

            // Update reports 1.5 s after Awake, and OnDestroy uses _born to give the object's age.
            _report = Time.time + 1.5f;
            _born = Time.time;
        }

        private float _born;
        private float _report;

        private void OnDestroy()
        {
            // Logs a removal only while the view is still valid or when the object lived under 5
            // s; for example, one destroyed 2 s after Awake is logged.
            if ((_nview != null && _nview.IsValid()) || Time.time - _born < 5f)
            {
                Plugin.Log.LogInfo($"Ice shelters: {KindName} removed after {Time.time - _born:0.0} s at {transform.position} (ghost {Player.IsPlacementGhost(gameObject)}, view {_nview != null && _nview.IsValid()}, under {(transform.parent != null ? transform.parent.name : "-")}, scene {gameObject.scene.name}).");
            }
        }

        // One-shot diagnostic report of what this object is, shortly after it appears.
        private void Update()
        {
            // A zero _report marks the report as already done, so each instance reports at most
            // once.
            if (_report <= 0f || Time.time < _report)
            {
                return;
            }

            _report = 0f;
            bool ghost = Player.IsPlacementGhost(gameObject);
            // Reported is static, and Add returns false for a key already present, so each key
            // such as KindName plus " placed" is logged once per session across all instances.
            if (!Reported.Add(KindName + (ghost ? " ghost" : " placed")))
            {
                return;
            }

            System.Text.StringBuilder line = new System.Text.StringBuilder();
            line.Append($"Ice shelters: {KindName} ({(ghost ? "build ghost" : "placed")}) at {transform.position}, scale {transform.lossyScale}, " +
                        $"active {gameObject.activeInHierarchy}, layer {LayerMask.LayerToName(gameObject.layer)}, nview {_nview != null && _nview.IsValid()}");
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                MeshFilter mf = renderer.GetComponent<MeshFilter>();
                Material mat = renderer.sharedMaterial;
                line.Append($"\n   {renderer.name} [{renderer.GetType().Name}] enabled {renderer.enabled} active {renderer.gameObject.activeInHierarchy} visible {renderer.isVisible} " +
                            $"layer {LayerMask.LayerToName(renderer.gameObject.layer)} bounds {renderer.bounds.center}/{renderer.bounds.size} " +
                            $"mesh {(mf != null && mf.sharedMesh != null ? $"{mf.sharedMesh.name} v{mf.sharedMesh.vertexCount}" : "-")} " +
                            $"mat {(mat != null ? $"{mat.name} / {(mat.shader != null ? mat.shader.name : "no shader")} supported {mat.shader?.isSupported} queue {mat.renderQueue}" : "none")}");
            }

            Camera camera = Camera.main;
            SkinnedMeshRenderer body = Player.m_localPlayer != null
                ? Player.m_localPlayer.GetComponent<VisEquipment>()?.m_bodyModel : null;
            // The layer check tests this object's layer bit in the camera's culling mask.
            line.Append($"\n   control: player body visible {(body != null ? body.isVisible.ToString() : "-")}" +
                        $"; camera {(camera != null ? $"{camera.name} at {camera.transform.position}, sees layer {(camera.cullingMask & (1 << gameObject.layer)) != 0}, near {camera.nearClipPlane:0.##} far {camera.farClipPlane:0}" : "none")}");
            // Casts upward from 0.3 m above the base for 30 m on all layers, ignoring triggers,
            // then keeps the four nearest hits. Hits on the shelter's own children are skipped, so
            // fewer than four lines may appear. A hit at distance 2.2 is reported as 2.50 m up.
            foreach (RaycastHit up in Physics.RaycastAll(transform.position + Vector3.up * 0.3f, Vector3.up, 30f, -1, QueryTriggerInteraction.Ignore)
                         .OrderBy(h => h.distance).Take(4))
            {
                if (!up.collider.transform.IsChildOf(transform))
                {
                    line.Append($"\n   above the base: '{up.collider.name}' (root '{up.collider.transform.root.name}', layer {LayerMask.LayerToName(up.collider.gameObject.layer)}) {up.distance + 0.3f:0.00} m up");
                }
            }

            foreach (LODGroup group in GetComponentsInChildren<LODGroup>(true))
            {
                line.Append($"\n   LODGroup on {group.name}: enabled {group.enabled}, size {group.size}, {group.lodCount} LODs, {string.Join(", ", group.GetLODs().Select(l => $"{l.screenRelativeTransitionHeight:0.###}: {l.renderers.Length} renderers"))}");
            }

            Plugin.Log.LogInfo(line.ToString());
        }

        private void OnEnable()
        {
            // Instances holds only enabled shelters: OnDisable removes what OnEnable added.
            Instances.Add(this);
        }

        private void OnDisable()
        {
            Instances.Remove(this);
        }

        // The fire is a separate persisted object, linked from the shelter's ZDO.
        private const string FireKey = "vdw_shelter_fire";
        private const string FireSetKey = "vdw_shelter_fire_set";
        private ZNetView _nview;

        private void Start()
        {
            // Only the owner of a valid view places the fire, so other clients loading the same
            // shelter spawn none.
            if (Kind == null || !Kind.Fire || _nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            ZDO zdo = _nview.GetZDO();
            // The persisted flag stops a second fire when the shelter is loaded again.
            if (zdo.GetBool(FireSetKey, false))
            {
                return;
            }

            // The flag is set before the prefab lookup, so a missing fire_pit is not retried for
            // this shelter.
            zdo.Set(FireSetKey, true);
            GameObject fireprefab = ZNetScene.instance?.GetPrefab("fire_pit");
            if (fireprefab == null)
            {
                Plugin.Log.LogWarning("Ice shelters: no campfire prefab to set in the shelter.");
                return;
            }

            // FireAt is a local offset turned into world space; the fire sits 0.02 m above it and
            // takes the shelter's rotation.
            GameObject fire = UnityEngine.Object.Instantiate(fireprefab,
                transform.TransformPoint(Kind.FireAt) + Vector3.up * 0.02f, transform.rotation);
            if (Player.m_localPlayer != null)
            {
                ZNetView fireView = fire.GetComponent<ZNetView>();
                if (fireView != null && fireView.IsValid())
                {
                    fireView.GetZDO().Set(ZDOVars.s_creator, Player.m_localPlayer.GetPlayerID());
                }
            }

            ZNetView fireNView = fire.GetComponent<ZNetView>();
            if (fireNView != null && fireNView.IsValid())
            {
                // Only a valid view yields an id to store; without it the shelter keeps no link,
                // and TakeDownFire later finds ZDOID.None.
                zdo.Set(FireKey, fireNView.GetZDO().m_uid);
            }
        }

        private void TakeDownFire()
        {
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }

            ZDOID fireId = _nview.GetZDO().GetZDOID(FireKey);
            if (fireId == ZDOID.None)
            {
                return;
            }

            // When the fire is not currently instantiated, nothing is found and it stays in place.
            GameObject fire = ZNetScene.instance?.FindInstance(fireId);
            if (fire != null)
            {
                ZNetView fireView = fire.GetComponent<ZNetView>();
                if (fireView != null && fireView.IsValid())
                {
                    // Ownership is claimed before ZNetScene.Destroy so that this client removes
                    // the fire's networked object as its owner.
                    fireView.ClaimOwnership();
                    ZNetScene.instance.Destroy(fire);
                }
            }
        }
    }
}
