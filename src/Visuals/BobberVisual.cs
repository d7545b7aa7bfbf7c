using System.Linq;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
/// The floating end. A custom float mesh when the active float or the &quot;bobber&quot;
/// asset provides one, otherwise a primitive sphere so nothing about the gameplay
/// depends on a particular art pass being done.
///
/// The ball floats with the waves rather than sitting on a fixed height: there
/// is no water surface to test buoyancy against, so the height is sampled from
/// the liquid level directly. A trailing nibble and a sinking pull are what
/// make it read as a fish down there rather than a decoration.
/// </summary>
internal sealed class BobberVisual : MonoBehaviour
{
    // --- Travel and strike ---

    private const float NibbleDuration = 0.45f;

    /// <summary>
    /// Starts far in the past so the nibble window in Refresh is already closed: (0 + 100) / 0.45
    /// is well above 1.
    /// </summary>
    private float _nibbleTime = -100f;
    private float _nibbleDepth;

    /// <summary>
    /// How high the cast arcs at its peak, in metres. Set from the throw's horizontal
    /// distance when the travel begins, so a longer cast arcs higher.
    /// </summary>
    private float _arcHeight = 1.1f;

    public void Nibble(float depth)
    {
        _nibbleTime = Time.time;
        _nibbleDepth = depth;

        // An unseen lure shows its bites as movement on the line, not as the
        // ball diving - that would read as the bobber tracking an invisible fish.
        if (Hidden) RodMotion.Tap(Mathf.Clamp01(depth / LureLineDepth));
    }

    /// <summary>
    /// How far a hidden lure rides below where a visible float would sit, in metres.
    /// </summary>
    const float LureLineDepth = 0.12f;

    public bool Hidden { get; private set; }

    const float LineThickness = 0.028f;

    /// <summary>Begin a cast's travel from <paramref name="from"/> to <paramref name="to"/>,
    /// over <paramref name="duration"/> seconds if given, or a duration derived from the
    /// distance if not. A caller that knows how long the throw takes passes that in, so the easing
    /// and the throw finish together.</summary>
    public void BeginCastTravel(Vector3 from, Vector3 to, float duration = -1f)
    {
        _castFrom = from;
        _castTo = to;
        _castStart = Time.time;

        // Height is dropped from the distance, so casting up or down a slope does not lengthen the
        // flight or raise the arc.
        float dist = Vector3.Distance(new Vector3(from.x, 0, from.z), new Vector3(to.x, 0, to.z));
        // With no duration given, flight time grows with the square root of the horizontal
        // distance and is kept between 0.45 s and 2.2 s. A 20 m cast takes sqrt(20 / 9.81) * 1.15
        // ≈ 1.64 s. Its arc peaks at 20 * 0.22 = 4.4 m, within the 0.6 to 7 m range.
        _castDuration = duration > 0f ? duration : Mathf.Clamp(Mathf.Sqrt(dist / 9.81f) * 1.15f, 0.45f, 2.2f);
        _arcHeight = Mathf.Clamp(dist * 0.22f, 0.6f, 7f);
    }

    /// <summary>
    /// Before any cast, _castDuration is 0, so this is false and the bobber is treated as landed.
    /// </summary>
    bool Travelling => Time.time - _castStart < _castDuration;

    /// <summary>Where the bobber is while it is still travelling, or null once it has landed.</summary>
    public Vector3? InFlight
    {
        get
        {
            if (!Travelling) return null;
            float p01 = Mathf.Clamp01((Time.time - _castStart) / _castDuration);
            var pos = Vector3.Lerp(_castFrom, _castTo, p01);
            // 4h·p(1-p) is zero at launch and landing and reaches exactly _arcHeight at p = 0.5.
            pos.y += 4f * _arcHeight * p01 * (1f - p01);
            return pos;
        }
    }

    Vector3 _castFrom, _castTo;
    float _castStart, _castDuration;


    // Slack in the cord between rod and water: how far its middle sags below a
    // straight line, as a fraction of its length. Renderer only: the cord does
    // not physically simulate, and nothing else reads it.
    public float Slack;
    bool _landed;

    /// <summary>A point the line bends through, if set: the line is then drawn as two
    /// straight spans, tip to this point and this point to the ball.</summary>
    public Vector3? Via;

    public const float ShortRodLine = 0.45f;

    static Material _vanillaLineMat;

    /// <summary>The vanilla rod's own fishing line settings, copied so the line off our rod
    /// is the same rope the rest of the game's fishing uses rather than a flat white line.
    /// Looked up once, because the prefab is static.</summary>
    static float _vanillaLineWidth = 1f;
    static UnityEngine.LineTextureMode _vanillaTextureMode = UnityEngine.LineTextureMode.Tile;

    const int RopePoints = 10;
    const float Submerged = 0.55f;

    UnityEngine.LineRenderer _line;
    Transform _ball;
    Vector3 _lineAttachLocal;
    static AnimationCurve _vanillaLineCurve;
    static bool _lookedForLine;
    float _waterlineOffset;
    Light _light;
    public Vector3 Position;
    public bool Dipped;

    /// <summary>True while a fish is fighting on the line. Shakes the ball and the line;
    /// it adds to <see cref="Dipped"/>'s dive, never instead of it.</summary>
    public bool Thrashing;

    /// <summary>How wide the visible cord should read, as a multiple of its base width.</summary>
    public float WidthScale = 1f;

    /// <summary>The vanilla rod's measured line width, in the units its curve expects - the
    /// factor that brings the curve's peak to the line's real thickness;
    /// <see cref="WidthScale"/> is the multiplier on top.</summary>
    float _baseWidth = 1f;

    public static BobberVisual Create(Vector3 startPosition, bool hidden = false, bool remote = false, BuffDefinition remoteFloat = null)
    {
        var root = new GameObject("VDW_Bobber");
        var visual = root.AddComponent<BobberVisual>();
        visual.Position = startPosition;

        Shader sh = Shader.Find("Sprites/Default");
        // A remote bobber shows the float its owner sent, not the one the local player has
        // equipped.
        BuffDefinition activeFloat = remote ? remoteFloat : FishingBuffs.ActiveFloat(Player.m_localPlayer);
        // A float with no custom model falls back to the "bobber" model, and if that is missing
        // too, to the red sphere.
        string floatModel = activeFloat != null && CustomModels.TryGetCustom(activeFloat.FloatModel, out _, out _) ? activeFloat.FloatModel : "bobber";
        GameObject ballGo;
        if (CustomModels.TryGetCustom(floatModel, out var floatMesh, out var floatMat))
        {
            ballGo = new GameObject("bobber_custom");
            ballGo.AddComponent<MeshFilter>().sharedMesh = floatMesh;
            ballGo.AddComponent<MeshRenderer>().sharedMaterial = floatMat;
        }
        else
        {
            ballGo = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Removed at once so the ball has no collider at any point, even for the rest of this
            // frame.
            Object.DestroyImmediate(ballGo.GetComponent<Collider>());
            ballGo.transform.localScale = Vector3.one * 0.16f;
            if (sh != null) ballGo.GetComponent<Renderer>().material = new Material(sh) { color = new Color(0.9f, 0.15f, 0.1f) };
        }
        ballGo.transform.SetParent(root.transform, false);

        visual._ball = ballGo.transform;

        // The float glows after dark, from a light near the top of its mesh.
        if (activeFloat != null && activeFloat.FloatLight && !hidden)
        {
            var lightGo = new GameObject("float_light");
            lightGo.transform.SetParent(ballGo.transform, false);
            // Both branches give the ball a MeshFilter, since the primitive sphere carries one
            // too, so this lookup and the one below hold for either.
            var lightBounds = ballGo.GetComponent<MeshFilter>().sharedMesh.bounds;
            lightGo.transform.localPosition = new Vector3(lightBounds.center.x, lightBounds.max.y - lightBounds.size.y * 0.2f, lightBounds.center.z);
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 6f;
            light.intensity = 1.4f;
            light.color = ColorUtility.TryParseHtmlString(activeFloat.FloatLightColor, out var c) ? c : new Color(1.0f, 0.72f, 0.38f);
            light.shadows = LightShadows.None;
            visual._light = light;
        }

        var bounds0 = ballGo.GetComponent<MeshFilter>().sharedMesh.bounds;
        visual._lineAttachLocal = new Vector3(bounds0.center.x, bounds0.max.y, bounds0.center.z);

        var bounds = ballGo.GetComponent<Renderer>().bounds;
        // Read before the root has moved off the origin, so these world bounds are offsets from
        // the ball's pivot. Subtracting this later leaves 55% of the ball's height below the
        // water. For the 0.16 sphere that is -0.08 + 0.088 = 0.008.
        visual._waterlineOffset = bounds.min.y + bounds.size.y * Submerged;

        var line = root.AddComponent<LineRenderer>();
        line.positionCount = RopePoints;
        line.useWorldSpace = true;
        FindVanillaLine();
        if (_vanillaLineMat != null)
        {
            line.sharedMaterial = _vanillaLineMat;
            if (_vanillaLineCurve != null) line.widthCurve = _vanillaLineCurve;
            visual._baseWidth = _vanillaLineWidth;
            line.textureMode = _vanillaTextureMode;
        }
        else
        {
            // Fallback only: normally the vanilla line material and width curve are found and
            // copied above, so this is for when that lookup fails entirely.
            line.startWidth = 0.02f;
            line.endWidth = 0.012f;
            // A multiplier of 1 keeps the start and end widths as set above.
            visual._baseWidth = 1f;
            if (sh != null) line.material = new Material(sh) { color = new Color(0.85f, 0.85f, 0.85f) };
        }
        visual._line = line;

        if (hidden)
        {
            // A fishable spot we cannot see could be anything down there - nothing
            // visible to cast to. The ball is hidden rather than removed so the
            // cast's physics and the line still behave exactly as on a visible spot.
            visual.Hidden = true;
            foreach (var r in ballGo.GetComponentsInChildren<Renderer>()) r.enabled = false;
        }

        return visual;
    }

    void Update()
    {
        // The bobber is destroyed as soon as the local player is gone.
        if (Player.m_localPlayer == null) Destroy(gameObject);
    }

    /// <summary>
    /// Re-draw the line and, while the bobber is out, recompute its position on the
    /// water. The attachment defaults to the rod as we hold it; a remote viewer passes
    /// the tip the owner sent instead, since our copy of that rod can be in a wholly
    /// different position.
    /// </summary>
    public void Refresh(Player p, Vector3? tipAt = null)
    {
        Vector3 tip;
        if (tipAt.HasValue) tip = tipAt.Value;
        else if (!RodMotion.TryGetTip(out tip))
        {
            // Without a rod tip, the line leaves from slightly ahead of and below the eye, or from
            // 1.6 m above the feet if there is no eye.
            var eye = p.m_eye != null ? p.m_eye.position : p.transform.position + Vector3.up * 1.6f;
            tip = eye + p.transform.forward * 0.6f + Vector3.down * 0.35f;
        }

        // Cast: a parabolic arc from the throw's start to its landing point over the flight time.
        bool flying = Travelling;

        float t = Time.time;
        if (flying)
        {
            float p01 = Mathf.Clamp01((t - _castStart) / _castDuration);
            var pos = Vector3.Lerp(_castFrom, _castTo, p01);
            pos.y += 4f * _arcHeight * p01 * (1f - p01);
            _ball.SetPositionAndRotation(pos, Quaternion.identity);
        }
        else
        {
            // Fires the landing effect only once per bobber, because _landed is never cleared.
            if (!_landed)
            {
                _landed = true;
                FishingFx.Landed(Position);
            }

            // Sampled rather than assumed: bobbers sit in rivers as readily as lakes.
            // Falls back to the bobber's own height if no liquid is found at this column.
            float water = Floating.GetLiquidLevel(Position, 1f, LiquidType.All);
            // A level more than 50 m below the bobber is treated as no liquid found.
            if (water < Position.y - 50f) water = Position.y;

            // The drift behind it is the cast's own inertia still playing out, not idle -
            // giving that the easing curve's own slow tail while the curve is still ending.
            float landT = t - (_castStart + _castDuration);
            // easeT is 1 at touchdown and about 0.04 one second later. The inertia term starts the
            // ball 0.18 m low and rings out as it decays.
            float easeT = Mathf.Exp(-landT * 3.2f);
            float inertia = -0.18f * easeT * Mathf.Cos(landT * 11f);

            float bob = Mathf.Sin(t * 2.1f) * 0.025f + Mathf.Sin(t * 3.7f + 1.3f) * 0.012f + inertia;
            if (Dipped) bob -= 0.22f;
            if (Thrashing) bob += Mathf.Sin(t * 25f) * 0.06f;

            // A nibble pulls the ball under briefly; the tilt settles after landing
            // and shakes while a fish is thrashing.
            float nibble = (t - _nibbleTime) / NibbleDuration;
            // The pull is zero at both ends of the 0.45 s window and reaches 0.8 of _nibbleDepth
            // at its midpoint.
            if (nibble >= 0f && nibble < 1f)
                bob -= _nibbleDepth * Mathf.Sin(nibble * Mathf.PI) * (1f - nibble * 0.4f);

            float tilt = Mathf.Sin(t * 1.7f) * 6f + easeT * Mathf.Sin(landT * 9f) * 25f;
            float roll = Mathf.Cos(t * 1.3f) * 5f;
            if (Thrashing) tilt += Mathf.Sin(t * 23f) * 14f;

            var ballPos = new Vector3(Position.x, water + bob - _waterlineOffset, Position.z);
            // A hidden lure keeps the same bob but rides 0.12 m lower.
            if (Hidden) ballPos.y -= LureLineDepth;

            _ball.SetPositionAndRotation(ballPos, Quaternion.Euler(tilt, 0f, roll));
        }

        UpdateLine(tip, _ball.TransformPoint(_lineAttachLocal), flying);

        // The float's light only shows at night, with a slight flicker.
        if (_light != null)
        {
            bool glowing =
            (EnvMan.instance != null && EnvMan.IsNight());
            _light.enabled = glowing;
            if (glowing) _light.intensity = 1.4f + Mathf.Sin(t * 9f) * 0.12f + Mathf.Sin(t * 23f) * 0.06f;
        }
    }

    /// <summary>The line, drawn as <see cref="RopePoints"/> points along the straight
    /// tip-to-ball chord, dipped by <see cref="Slack"/> times the shape of a
    /// hanging cord: zero at both ends, deepest in the middle. Never smoothed in
    /// time - a line that lags its own rod looks broken rather than soft.</summary>
    void UpdateLine(Vector3 a, Vector3 b, bool straight)
    {
        float len = Vector3.Distance(a, b);
        // While the cast is flying the line stays nearly straight; once it has
        // landed it sags by Slack.
        float sag = (straight ? 0.02f : Slack) * len * 0.5f;

        float t = Time.time;

        // Given a bend point, the line runs as two straight spans through it.
        Vector3? via = Via;
        if (via.HasValue)
        {
            var midB = via.GetValueOrDefault();
            // bend is 5. Points 0 to 5 run tip to bend, ending exactly on it, and points 6 to 9
            // start a quarter of the way into the second span, so the bend point is not drawn
            // twice.
            const int bend = RopePoints / 2;
            for (int i = 0; i < RopePoints; i++)
            {
                var p = i <= bend ? Vector3.Lerp(a, midB, i / (float)bend)
                                  : Vector3.Lerp(midB, b, (i - bend) / (float)(RopePoints - 1 - bend));
                // Only the span below the bend shakes, so the rod-side span stays steady.
                if (Thrashing && i > bend) p += new Vector3(Mathf.Sin(t * 21f + i * 1.3f), 0, Mathf.Sin(t * 26f + i * 0.9f)) * 0.015f;
                _line.SetPosition(i, p);
            }
            _line.widthMultiplier = _baseWidth * WidthScale * 0.8f;
            return;
        }

        for (int i = 0; i < RopePoints; i++)
        {
            float u = i / (float)(RopePoints - 1);

            // A hanging curve: zero at both ends of the segment being drawn, deepest
            // in the middle.
            float bell = Mathf.Abs(0.5f - u) * 2f;
            bell = 1f - bell * bell;

            var p = Vector3.Lerp(a, b, u);
            p += Vector3.down * sag * bell;
            if (Thrashing) p += new Vector3(Mathf.Sin(t * 21f + i * 1.3f), Mathf.Sin(t * 26f + i * 0.9f), 0) * (0.02f * bell);
            _line.SetPosition(i, p);
        }

        // The line thins as it gets longer, from 0.8 of its base width at 6 m
        // down to 0.2 at 30 m and beyond.
        float grown = Mathf.Pow(Mathf.Clamp01(Mathf.InverseLerp(6f, 30f, len)), 0.2f);
        _line.widthMultiplier = _baseWidth * WidthScale * Mathf.Lerp(0.8f, 0.2f, grown);
    }

    /// <summary>
    /// Copies the vanilla rod's fishing-line settings once, from its projectile prefab in
    /// ObjectDB. Failure is left silent - the flat fallback line is a sane, visible default
    /// if the lookup ever changes shape.
    /// </summary>
    static void FindVanillaLine()
    {
        // The flag is set only once ObjectDB exists, so a bobber created earlier retries the
        // lookup on the next Create.
        if (_lookedForLine || ObjectDB.instance == null) return;
        _lookedForLine = true;
        GameObject projectile = ObjectDB.instance.GetItemPrefab("FishingRod")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack.m_attackProjectile;
        LineRenderer vanillaLine = projectile != null
            ? projectile.GetComponentsInChildren<LineRenderer>(true).FirstOrDefault()
            : null;
        if (vanillaLine == null) return;
        _vanillaLineMat = vanillaLine.sharedMaterial;
        _vanillaLineCurve = vanillaLine.widthCurve;
        _vanillaTextureMode = vanillaLine.textureMode;

        // The curve's peak is found rather than assumed, so the line comes out at
        // LineThickness whatever range the curve's own values span.
        float peak = 0f;
        foreach (Keyframe k in vanillaLine.widthCurve.keys) peak = Mathf.Max(peak, k.value);
        // The factor makes the curve's peak equal LineThickness before WidthScale and the
        // length-based multiplier apply. A peak of 0.5 gives 0.056, and a flat or empty curve
        // leaves the factor at 1.
        _vanillaLineWidth = peak > 0f ? LineThickness / peak : 1f;
    }
}
