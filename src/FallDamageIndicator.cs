/*
 * Shows a radial gauge shortly before the local character lands hard enough to take fall damage.
 * Init binds the settings and creates a hidden, persistent object that hosts the component. Each
 * frame, Update runs its checks in order: first whether the character is eligible to fall, then a
 * forward physics prediction (Sim.Setup, then Sim.Run, which sweeps BodyShape copies of the body
 * colliders), then WouldTakeDamage on the predicted impact. While shown, the gauge keeps a
 * deadline that moves only when the prediction shifts enough, and it hides after short grace
 * periods. The UI is a clone of the game's item-use progress gauge, built lazily by EnsureUI, with
 * a text label added above it.
 */
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SomeTweaks.Features;

/// <summary>
/// Init adds exactly one instance of this component; the settings it reads are the static config
/// entries below.
/// </summary>
public class FallDamageIndicator : MonoBehaviour
{
    private const string Section = "FallDamageIndicator";
    /// <summary>
    /// Init binds every entry before adding the component, so Update can read these without null
    /// checks.
    /// </summary>
    private static BepInEx.Configuration.ConfigEntry<bool> s_enabled = null!;
    private static BepInEx.Configuration.ConfigEntry<float> s_leadTime = null!;
    private static BepInEx.Configuration.ConfigEntry<LabelMode> s_label = null!;
    private static BepInEx.Configuration.ConfigEntry<float> s_resyncThreshold = null!;
    private static BepInEx.Configuration.ConfigEntry<float> s_minFallTime = null!;
    private static BepInEx.Configuration.ConfigEntry<MinFallTimeMode> s_minFallTimeMode = null!;
    private static BepInEx.Configuration.ConfigEntry<bool> s_debugLog = null!;

    public enum LabelMode { None, TimeToImpact, DistanceToImpact }

    /// <summary>s_minFallTime の計測方法。</summary>
    public enum MinFallTimeMode
    {
        /// <summary>落下の長さ全体（経過した時間 ＋ 着地までの予測時間）。長ければ、着地 LeadTime 秒前から表示する。</summary>
        Total,
        /// <summary>落下を実際に続けた時間。表示するのは最短になってから。直前で急に出ることがある。</summary>
        Elapsed,
        /// <summary>最短落下時間を設けない。</summary>
        Off,
    }

    private static readonly Color GaugeColor = new(1f, 0.12f, 0.12f, 1f);
    private const float MaxStandAngle = 50f; // これより急なら立ち止まる面として扱わない
    private const float LostGrace = 0.15f; // 着地方向の物に当たる予測が途切れてから隠すまでの猶予
    private const float OverdueGrace = 0.4f; // 着地すべき時刻を過ぎても隠れないときに消すまでの猶予

    private bool _active;
    /// <summary>
    /// Absolute landing time on the clock of t in Update; it is compared with Time.time to get the
    /// remaining seconds.
    /// </summary>
    private float _deadline;
    /// <summary>
    /// Counts seconds of failed predictions while the gauge is shown; one successful prediction
    /// resets it to zero.
    /// </summary>
    private float _lostTimer;
    private float _airTime; // 落下を始めてからの経過（最短落下時間の判定に使う）
    private bool _droppedByCondor; // コンドルに運ばれた後の落下か（着地して対象外になるまで続ける）
    /// <summary>
    /// Starts true so the first frame never logs a landing.
    /// </summary>
    private bool _wasGrounded = true;

    private Transform? _uiRoot;
    private Image? _fill;
    private Image? _empty;
    private TextMeshProUGUI? _labelText;

    /// <summary>
    /// Binds every setting under the FallDamageIndicator section and then creates the host object;
    /// no Update runs before this is called.
    /// </summary>
    public static void Init(BepInEx.Configuration.ConfigFile config)
    {
        s_enabled = config.Bind(Section, "Enabled", false,
            "Shows a circular indicator just before a landing that will cause fall damage.");
        s_leadTime = config.Bind(Section, "LeadTime", 2f,
            new BepInEx.Configuration.ConfigDescription(
                "How many seconds before landing the indicator appears.",
                new BepInEx.Configuration.AcceptableValueRange<float>(0.5f, 5f)));
        s_label = config.Bind(Section, "Label", LabelMode.None,
            "Number shown above the gauge. None = nothing / TimeToImpact = seconds until landing / " +
            "DistanceToImpact = distance to the predicted landing point (m).");
        s_resyncThreshold = config.Bind(Section, "ResyncThreshold", 0.1f,
            new BepInEx.Configuration.ConfigDescription(
                "If the predicted landing time shifts by this many seconds or more while the indicator is " +
                "shown (e.g. you grab a balloon), the landing time is re-synced.",
                new BepInEx.Configuration.AcceptableValueRange<float>(0.03f, 1f)));
        s_minFallTime = config.Bind(Section, "MinFallTime", 2f,
            new BepInEx.Configuration.ConfigDescription(
                "The indicator is not shown for falls shorter than this many seconds (0 = off). " +
                "How the fall is measured is set by MinFallTimeMode.",
                new BepInEx.Configuration.AcceptableValueRange<float>(0f, 5f)));
        s_minFallTimeMode = config.Bind(Section, "MinFallTimeMode", MinFallTimeMode.Total,
            "How MinFallTime is measured. Total = the length of the whole fall (elapsed time + predicted " +
            "time until landing); if long enough, the indicator is shown from LeadTime seconds before " +
            "landing / Elapsed = shown only after you have actually been falling that long (may appear " +
            "suddenly right before landing) / Off = no fall-time limit.");
        s_debugLog = config.Bind(Section, "DebugLog", false,
            "Logs the difference between the predicted and actual landing times, etc. (for tuning).");

        var go = new GameObject("SomeTweaks.FallDamageIndicator");
        // DontDestroyOnLoad and HideAndDontSave keep the host object alive across scene loads and
        // keep it out of the hierarchy and saved scenes.
        Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        go.AddComponent<FallDamageIndicator>();
    }

    /// <summary>
    /// The early returns above the prediction each hide the gauge. A successful prediction then
    /// either starts the gauge or keeps it aligned, and the last step draws the fill and the label.
    /// </summary>
    private void Update()
    {
        var c = Character.localCharacter;
        // Turning the feature off or losing the local character hides the gauge on every such
        // frame.
        if (!s_enabled.Value || c == null || c.data == null)
        {
            Deactivate();
            return;
        }

        // 着地の瞬間を捉えるためのログ（予測どおりに着地したか確認する用）
        bool grounded = c.data.isGrounded;
        // Logs only on the frame the character becomes grounded. The value is deadline minus now,
        // so a positive number means the landing came before the predicted deadline.
        if (grounded && !_wasGrounded && _active && s_debugLog.Value)
            Plugin.Log.LogInfo($"[FallDamageIndicator] landed: predicted - actual = {(_deadline - Time.time) * 1000f:F0} ms");
        _wasGrounded = grounded;

        // コンドルに掴まれている間は落下中とみなさない
        if (c.data.carrierCondor != null)
        {
            _droppedByCondor = true;
            // Resetting here makes the fall after release measure its air time from zero.
            _airTime = 0f;
            Deactivate();
            return;
        }

        if (!IsEligible(c))
        {
            // Every ineligible frame resets the air time, so it counts one continuous fall.
            _airTime = 0f;
            _droppedByCondor = false;
            Deactivate();
            return;
        }

        // Grows only on eligible frames.
        _airTime += Time.deltaTime;

        // 最短落下時間: 落下の長さが短い間はゲージ自体を表示しない
        // コンドルに放された後の落下は最短落下時間の対象外
        var minMode = _droppedByCondor ? MinFallTimeMode.Off : s_minFallTimeMode.Value;
        bool totalMode = minMode == MinFallTimeMode.Total;
        // In Elapsed mode no simulation runs until the air time reaches the minimum. The check is
        // skipped once the gauge is active, so a gauge already shown is not cut off by it.
        if (!_active && minMode == MinFallTimeMode.Elapsed && _airTime < s_minFallTime.Value)
            return;

        // Fails when the movement or ragdoll parts are missing or no usable collider was found,
        // and the gauge is hidden in that case.
        if (!Sim.Setup(c))
        {
            Deactivate();
            return;
        }

        // 着地までを予測し、その着地でダメージを受けるかを判定する
        float leadTime = s_leadTime.Value;
        // The simulation starts at zero offset with the averaged velocity and the character's
        // sinceGrounded, and it records no steps. maxSteps covers LeadTime plus one second: about
        // 150 steps for LeadTime 2 at a 0.02 s fixed step. When no impact is found, impact stays
        // default with Time 0, so every later use of t or impact is gated on predicted.
        bool predicted = Sim.Run(Vector3.zero, Sim.InitialVel, c.data.sinceGrounded, Sim.GravityScale,
            Sim.SinceGroundedCap, zeroSteps: 0, maxSteps: Mathf.CeilToInt((leadTime + 1f) / Sim.Dt), null, out var impact)
            && WouldTakeDamage(c, impact.Time, impact.Speed, impact.SinceGrounded);

        // Predicted absolute landing time; t - now is the remaining time used by all later checks.
        float t = Time.fixedTime + impact.Time;
        float now = Time.time;

        if (!_active)
        {
            // Total モードでは「落下の長さ全体」で判定する。着地までの残り LeadTime 秒より短くても、
            // それまでの経過時間と合わせて MinFallTime に足りていれば表示する。
            bool longEnough = !totalMode || _airTime + (t - now) >= s_minFallTime.Value;
            // The gauge starts only once the remaining time is within LeadTime. The deadline set
            // here then moves only on a resync.
            if (predicted && longEnough && t - now <= leadTime)
            {
                _active = true;
                _deadline = t;
                _lostTimer = 0f;
                Show();
                if (s_debugLog.Value)
                    Plugin.Log.LogInfo($"[FallDamageIndicator] start: impact in {(t - now) * 1000f:F0} ms, speed {impact.Speed:F1} m/s");
            }
        }
        else
        {
            // 表示中でも落下の形はフレームごとに変わる（風船など）ので再計算して追従する。
            // 予測が途切れたら猶予の後に消す（猶予はチラつき防止）。
            _lostTimer = predicted ? 0f : _lostTimer + Time.deltaTime;
            // The gauge hides after more than 0.15 s of failed predictions, or 0.4 s after the
            // deadline if the character is still airborne.
            if (_lostTimer > LostGrace || now > _deadline + OverdueGrace)
            {
                Deactivate();
                return;
            }
            // Drift below ResyncThreshold is ignored so the fill stays smooth. A larger shift,
            // such as a landing now predicted 0.3 s later with a threshold of 0.1, moves the
            // deadline.
            if (predicted && Mathf.Abs(t - _deadline) > s_resyncThreshold.Value)
            {
                if (s_debugLog.Value)
                    Plugin.Log.LogInfo($"[FallDamageIndicator] resync: {(t - _deadline) * 1000f:+0;-0} ms");
                // When the new landing is further away than LeadTime, the gauge hides; the
                // inactive branch can start it again later.
                if (t - now > leadTime) { Deactivate(); return; }
                _deadline = t;
            }
        }

        // The state logic above still runs when the UI cannot be built; only the drawing is
        // skipped.
        if (!_active || !EnsureUI()) return;

        // The fill runs from 0 at LeadTime before the deadline to 1 at the deadline. With LeadTime
        // 2 and 0.5 s left, it is 1 - 0.5/2 = 0.75. A gauge started later than LeadTime out, as in
        // Total mode, begins partly filled.
        _fill!.fillAmount = Mathf.Clamp01(1f - (_deadline - now) / leadTime);
        _fill.color = GaugeColor;
        if (_labelText != null)
        {
            var lm = s_label.Value;
            _labelText.enabled = lm != LabelMode.None;
            _labelText.color = GaugeColor; // ゲージと同じ色
            if (lm == LabelMode.TimeToImpact)
                _labelText.text = $"{Mathf.Max(0f, _deadline - now):F2} s"; // ゲージの満タン側（期限）までの残り秒
            else if (lm == LabelMode.DistanceToImpact && predicted)
                _labelText.text = $"{impact.Distance:F1} m"; // 着地点までの距離（今回の予測）
        }
    }

    // 落下中として扱える状態か（死亡・接地・登攀中・運ばれ中・パラシュート中は対象外）
    private static bool IsEligible(Character c)
    {
        var data = c.data;
        // Any of these ends the fall; Update then resets the air time and the condor flag.
        if (data.dead || data.isGrounded || data.isClimbingAnything || data.isCarried)
            return false;
        // パラシュートを開いている間は対象外
        if (c.refs.balloons != null && c.refs.balloons._isParachuteOpen)
            return false;
        return true;
    }

    // 風船の数に応じて sinceGrounded の上限が下がる
    private static float SinceGroundedCap(Character c, int balloonCount)
    {
        var balloons = c.refs.balloons;
        // With no balloons the cap is infinite, so Mathf.Min in Run has no effect.
        if (balloons == null || balloonCount <= 0) return float.PositiveInfinity;
        // The result is clamped to the range 0.5 to 2. For example, if
        // balloonSinceGroundedCapAmount were 0.5, three balloons would give 2 - 1.5 = 0.5.
        return Mathf.Clamp(2f - balloons.balloonSinceGroundedCapAmount * balloonCount, 0.5f, 2f);
    }

    // 着地時点の落下時間を見積もる
    // T はシミュレーション開始から着地検知までの時間（シミュレーション結果を今から T 秒進んだ状態として計算する）。
    private static float FallTimeAt(Character c, float T, float sinceGrounded)
    {
        var data = c.data;
        // Moves sinceJump forward to the moment of impact.
        float sinceJumpAt = data.sinceJump + T;
        float fallTime = Mathf.Min(sinceJumpAt, sinceGrounded);
        // When sinceGrounded at impact is at least 0.05 s below sinceJump at impact, 0.125 is
        // subtracted; otherwise 0.375. Example: sinceJump 0.5 plus T 1.0 gives 1.5. With
        // sinceGrounded 1.2, the minimum is 1.2, and 1.2 - 1.5 = -0.3, so the result is 1.2 -
        // 0.125 = 1.075.
        fallTime = sinceGrounded - sinceJumpAt <= -0.05f ? fallTime - 0.125f : fallTime - 0.375f;
        float timeAt = Time.time + T;
        // A bounce less than 2.25 s before the impact moment removes the rest of a 2.5 s window. A
        // bounce 1 s before impact removes 2.5 - 1 = 1.5 s.
        if (data.lastBouncedTime + 2.25f > timeAt)
            fallTime -= data.lastBouncedTime + 2.5f - timeAt;
        return fallTime;
    }

    // ダメージ判定
    private static bool WouldTakeDamage(Character c, float timeToImpact, float impactSpeed, float sinceGroundedAtImpact)
    {
        // Returns false at the first of four gates: fall time not above immunityTime,
        // sinceGrounded at impact of 0.5 or less, both factors too small, or a zero damage
        // multiplier.
        float immunityTime = c.refs.movement.fallDamageTime;
        float fallTime = FallTimeAt(c, timeToImpact, sinceGroundedAtImpact);
        if (fallTime <= immunityTime) return false;
        if (sinceGroundedAtImpact <= 0.5f) return false;

        // The fall time is mapped from immunityTime..3 onto 0..1 and raised to the power 1.5. The
        // floor of 0.05 means this factor alone never fails the 0.025 test below.
        float timeFactor = Mathf.Max(Mathf.Pow(Mathf.InverseLerp(immunityTime, 3f, fallTime), 1.5f), 0.05f);
        // The speed is the downward speed at impact, with negative values clamped to 0. The factor
        // reaches 0.025 at roughly 10.9 m/s, since InverseLerp gives about 0.086 there and
        // 0.086^1.5 is about 0.025.
        float speedFactor = Mathf.Pow(Mathf.InverseLerp(10f, 20f, Mathf.Max(impactSpeed, 0f)), 1.5f);
        // Because timeFactor is at least 0.05, in practice only speedFactor can fail this test.
        if (Mathf.Min(timeFactor, speedFactor) < 0.025f) return false;

        // fallDamageMultiplier が 0 なら落下ダメージは無い
        return Ascents.fallDamageMultiplier > 0f;
    }

    private bool EnsureUI()
    {
        // Unity's null check treats destroyed objects as null, so a destroyed clone leads to a
        // full rebuild with every reference cleared first.
        if (_fill != null && _uiRoot != null) return true;
        _fill = null;
        _empty = null;
        _uiRoot = null;
        _labelText = null;

        // 既存のアイテム使用ゲージを丸ごと複製する
        UI_UseItemProgress? source = null;
        // Searches under GUIManager first, including inactive children, then the whole scene,
        // including inactive objects.
        if (GUIManager.instance != null)
            source = GUIManager.instance.GetComponentInChildren<UI_UseItemProgress>(true);
        if (source == null)
            source = Object.FindAnyObjectByType<UI_UseItemProgress>(FindObjectsInactive.Include);
        // Without a source gauge that has a fill image, this returns false. Update then skips
        // drawing and tries again next frame.
        if (source == null || source.fill == null) return false;

        // Created under the same parent, so the clone sits in the same canvas position as the
        // original.
        var clone = Object.Instantiate(source.gameObject, source.transform.parent);
        clone.name = "SomeTweaks_FallDamageIndicator";
        var progress = clone.GetComponent<UI_UseItemProgress>();
        _fill = progress.fill;
        _empty = progress.empty;
        // The copied progress component is removed at once, after its fill and empty images have
        // been taken, so only this class drives the clone's images.
        Object.DestroyImmediate(progress);
        _uiRoot = clone.transform;
        // Placed last among its siblings so it draws above them.
        _uiRoot.SetAsLastSibling();

        _fill.color = GaugeColor;
        // Starts hidden; Show turns the images on.
        _fill.enabled = false;
        if (_empty != null) _empty.enabled = false;

        CreateLabelText();
        return true;
    }

    // 複製したゲージの上に数値テキストを作る
    private void CreateLabelText()
    {
        // Called only from EnsureUI, right after _uiRoot and _fill have been set.
        var go = new GameObject("Distance", typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(_uiRoot!, false);

        // ゲージ上辺の中央から 4 だけ上に置く
        var uiScale = _uiRoot!.localScale;
        // Measuring at unit scale makes the position independent of whatever scale the clone
        // currently has, including the zero scale that Show animates from.
        _uiRoot!.localScale = Vector3.one; // 座標計算用に一時的に戻す
        var corners = new Vector3[4];
        _fill!.rectTransform.GetWorldCorners(corners); // 0=左下, 1=左上, 2=右上, 3=右下
        // The midpoint of the top-left and top-right corners, converted into _uiRoot's local
        // space.
        var topCenterInUi = _uiRoot!.InverseTransformPoint((corners[1] + corners[2]) * 0.5f);
        _uiRoot!.localScale = uiScale;

        const float width = 300f;
        const float height = 40f;
        const float gap = 4f;

        rt.pivot = new Vector2(0.5f, 0f); // 下端中央を基準に置く
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
        rt.sizeDelta = new Vector2(width, height);
        rt.localPosition = new Vector3(topCenterInUi.x, topCenterInUi.y + gap, 0f);

        _labelText = go.AddComponent<TextMeshProUGUI>();
        // Uses the font and material of the interact name text when it exists; otherwise the
        // component's defaults stay.
        var nameText = GUIManager.instance != null ? GUIManager.instance.interactNameText : null;
        if (nameText != null)
        {
            _labelText.font = nameText.font;
            _labelText.fontSharedMaterial = nameText.fontSharedMaterial;
        }
        _labelText.fontSize = 28f;
        _labelText.alignment = TextAlignmentOptions.Bottom; // 下端中央寄せ
        _labelText.color = GaugeColor;
        // Keeps the label from taking pointer input.
        _labelText.raycastTarget = false;
        _labelText.text = "";
        _labelText.enabled = false;
    }

    /// <summary>
    /// Called once when the gauge starts. It resets the fill and the label, turns the images on,
    /// and plays a 0.25 s scale-up from zero with an OutBack ease.
    /// </summary>
    private void Show()
    {
        if (!EnsureUI()) return;
        _fill!.fillAmount = 0f;
        _fill.color = GaugeColor;
        _fill.enabled = true;
        if (_empty != null) _empty.enabled = true;
        if (_labelText != null)
        {
            _labelText.text = "";
            _labelText.enabled = s_label.Value != LabelMode.None;
        }

        // Stops any running tween on the root first, so repeated Show calls do not stack
        // animations.
        _uiRoot!.DOKill();
        _uiRoot.localScale = Vector3.zero;
        _uiRoot.DOScale(1f, 0.25f).SetEase(Ease.OutBack);
    }

    /// <summary>
    /// Only hides the images and clears the state; the cloned UI is kept for reuse. The null checks
    /// cover frames before EnsureUI has built anything.
    /// </summary>
    private void Deactivate()
    {
        _active = false;
        _lostTimer = 0f;
        if (_fill != null) _fill.enabled = false;
        if (_empty != null) _empty.enabled = false;
        if (_labelText != null) _labelText.enabled = false;
    }

    // 予測シミュレーション: 体部位の平均速度から重力・移動力・抵抗・減衰を適用して進め、
    // 体部位コライダーを進んだ方向へキャストして、立てる面に着く時刻と速さを求める。
    // Rigidbody は動かさない。
    private struct Impact
    {
        public int Step;
        /// <summary>
        /// (step + 2) × Dt, so a hit found on step 0 gives 2 × Dt.
        /// </summary>
        public float Time;
        /// <summary>
        /// Downward speed taken from the vertical velocity before the hit step's integration.
        /// </summary>
        public float Speed;
        public float SinceGrounded;
        public float Distance; // 開始点から着地点まで
    }

    // 各ステップの記録
    private struct StepState
    {
        /// <summary>
        /// Run adds one of these per completed step when it is given a list.
        /// </summary>
        public Vector3 Offset; // シミュレーション開始位置からの移動量
        public float SinceGrounded;
    }

    // 体部位コライダーの形状（スイープ判定用）
    private struct BodyShape
    {
        private enum Kind { Sphere, Capsule, Box }

        private Kind _kind;
        private Vector3 _a, _b;   // 球: _a、カプセル: 両端、箱: _a = 中心 / _half・_rot = 寸法・回転
        private float _radius;    // 球・カプセルの半径
        private Vector3 _half;    // 箱の半サイズ
        private Quaternion _rot;  // 箱の回転

        public Bounds Bounds; // コライダーの外接ボックス

        /// <summary>
        /// Captures world-space geometry at Setup time. Later casts only add an offset, so rotation
        /// of body parts during the predicted fall is not modeled.
        /// </summary>
        public static BodyShape From(Collider col)
        {
            var tf = col.transform;
            var s = tf.lossyScale;
            // Uses absolute values so mirrored transforms do not produce negative sizes.
            s = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            var shape = new BodyShape { Bounds = col.bounds };
            switch (col)
            {
                case SphereCollider sc:
                    shape._kind = Kind.Sphere;
                    shape._a = tf.TransformPoint(sc.center);
                    // The sphere radius scales by the largest axis scale.
                    shape._radius = sc.radius * Mathf.Max(s.x, Mathf.Max(s.y, s.z));
                    break;
                case CapsuleCollider cc:
                {
                    Vector3 axis;
                    float along;
                    float across;
                    // Direction 0, 1 and 2 are the local X, Y and Z axes. The radius scales by the
                    // larger of the two cross axes.
                    switch (cc.direction)
                    {
                        case 0: axis = tf.right; along = s.x; across = Mathf.Max(s.y, s.z); break;
                        case 2: axis = tf.forward; along = s.z; across = Mathf.Max(s.x, s.y); break;
                        default: axis = tf.up; along = s.y; across = Mathf.Max(s.x, s.z); break;
                    }
                    float r = cc.radius * across;
                    // Distance from the center to each end-sphere center: half the scaled height
                    // minus the radius, floored at 0. Height 2 and radius 0.5 at unit scale give 1
                    // - 0.5 = 0.5.
                    float half = Mathf.Max(cc.height * along * 0.5f - r, 0f);
                    var center = tf.TransformPoint(cc.center);
                    shape._kind = Kind.Capsule;
                    shape._a = center + axis * half;
                    shape._b = center - axis * half;
                    shape._radius = r;
                    break;
                }
                case BoxCollider bc:
                    shape._kind = Kind.Box;
                    shape._a = tf.TransformPoint(bc.center);
                    shape._half = Vector3.Scale(bc.size, s) * 0.5f;
                    shape._rot = tf.rotation;
                    break;
                // Any other collider type becomes a sphere around its world bounds, with the
                // bounds' half-diagonal as the radius.
                default:
                    shape._kind = Kind.Sphere;
                    shape._a = col.bounds.center;
                    shape._radius = col.bounds.extents.magnitude;
                    break;
            }
            return shape;
        }

        // offset ぶん移動した位置で dir 方向にスイープ判定する
        public bool Cast(Vector3 offset, Vector3 dir, float dist, int mask, out RaycastHit hit)
        {
            switch (_kind)
            {
                case Kind.Capsule:
                    return Physics.CapsuleCast(_a + offset, _b + offset, _radius, dir, out hit, dist, mask, QueryTriggerInteraction.Ignore);
                case Kind.Box:
                    return Physics.BoxCast(_a + offset, _half, dir, out hit, _rot, dist, mask, QueryTriggerInteraction.Ignore);
                default:
                    return Physics.SphereCast(_a + offset, _radius, dir, out hit, dist, mask, QueryTriggerInteraction.Ignore);
            }
        }
    }

    /// <summary>
    /// All state is static and overwritten by Setup. Run and CastFirstContact read it, so each Run
    /// needs a Setup for the same character earlier in the same frame.
    /// </summary>
    private static class Sim
    {
        public static float Dt;
        public static float Control;
        public static float GravityScale;
        public static float SinceGroundedCap; // 風船による sinceGrounded の上限
        public static int BalloonCount; // 風船の数
        public static Vector3 InitialVel; // 体部位クラスタの平均初速（Rigidbody に触れず計算する）

        private static CharacterMovement s_m = null!;
        private static float s_dragMul;
        private static float s_dampMul;
        private static bool s_customGravity;
        private static bool s_jumping;
        private static float s_unityG;
        private static Vector3 s_moveAccel; // 移動力
        private static Vector3 s_bodyCenter; // 体部位クラスタの外接球の中心
        private static float s_bodyRadius;
        private static float s_hipY;
        private static int s_mask;

        // 体部位コライダーの形状一覧（Setup ごとに作り直す）
        private static readonly List<BodyShape> s_shapes = new();

        public static bool Setup(Character c)
        {
            var data = c.data;
            var m = c.refs.movement;
            var parts = c.refs.ragdoll != null ? c.refs.ragdoll.partList : null;
            // Returning false here makes Update hide the gauge.
            if (m == null || parts == null || parts.Count == 0) return false;

            var velocitySum = Vector3.zero;
            float dragSum = 0f;
            int partCount = 0;
            bool unityGravityOn = false;
            s_shapes.Clear();
            for (int i = 0; i < parts.Count; i++)
            {
                var bodypart = parts[i];
                // A part without a Rigidbody adds neither velocity nor shapes.
                if (bodypart == null || bodypart.Rig == null) continue;
                var rb = bodypart.Rig;
                velocitySum += rb.linearVelocity;
                dragSum += rb.linearDamping;
                // Unity's gravity enters the model if any counted part uses it.
                unityGravityOn |= rb.useGravity;
                partCount++;
                CollectShapes(bodypart);
            }

            if (partCount == 0 || s_shapes.Count == 0) return false;

            // For example, two parts falling at -8 and -10 m/s give an initial vertical speed of
            // -9 m/s.
            InitialVel = velocitySum / partCount;
            dragSum /= partCount; // 平均減衰

            var bounds = s_shapes[0].Bounds;
            for (int i = 1; i < s_shapes.Count; i++) bounds.Encapsulate(s_shapes[i].Bounds);
            s_bodyCenter = bounds.center;
            // The radius of the bounds sphere plus margin is used only by the CheckSphere broad
            // phase in Run.
            s_bodyRadius = bounds.extents.magnitude + 0.05f; // マージン

            // 腰の高さ（急な面に当たったときの打ち切り判定に使う）
            var hip = c.GetBodypartRig(BodypartType.Hip);
            s_hipY = hip is not null ? hip.position.y : s_bodyCenter.y;

            s_m = m;
            // Using the fixed timestep makes one simulated step match one physics step.
            Dt = Time.fixedDeltaTime;
            Control = data.currentRagdollControll;
            // Blends from 1 (no effect) at zero ragdoll control to m.drag at full control.
            s_dragMul = Mathf.Lerp(1f, m.drag, Control);
            // Approximates linear damping per step. Average damping 2 at Dt 0.02 gives 1 - 0.04 =
            // 0.96; the Min keeps the factor from going negative.
            s_dampMul = 1f - Mathf.Min(1f, dragSum * Dt);
            GravityScale = Control * m.balloonFloatMultiplier;
            s_customGravity = c.CheckGravity();
            s_jumping = data.isJumping;
            s_unityG = unityGravityOn ? Physics.gravity.y : 0f;
            // The movement force is scaled by ragdoll control and the smoothed world input.
            s_moveAccel = m.GetMovementForce() * Control * data.worldMovementInput_Lerp;

            BalloonCount = c.refs.balloons != null ? c.refs.balloons.currentBalloonCount : 0;
            SinceGroundedCap = FallDamageIndicator.SinceGroundedCap(c, BalloonCount);
            // All casts in Run only test the terrain mask.
            s_mask = HelperFunctions.terrainMapMask;
            return true;
        }

        // 体部位のコライダーを形状一覧に加える。
        // 登録が無い場合はその体部位の子の全コライダーを使う。
        private static void CollectShapes(Bodypart part)
        {
            // Colliders from the registered list pass the same filter as in AddShape before they
            // are added.
            if (part.colliders != null && part.colliders.Count > 0)
            {
                foreach (var rigCol in part.colliders)
                {
                    if (rigCol == null) continue;
                    var col = rigCol.col;
                    if (col == null || !col.enabled || col.isTrigger || !col.gameObject.activeInHierarchy) continue;
                    AddShape(col);
                }
            }
            else
            {
                foreach (var col in part.GetComponentsInChildren<Collider>())
                    AddShape(col);
            }
            // The filter is repeated here because the GetComponentsInChildren branch has no check
            // of its own.
            void AddShape(Collider col)
            {
                // 有効で trigger でないものだけ使う
                if (col == null || !col.enabled || col.isTrigger || !col.gameObject.activeInHierarchy)
                    return;
                s_shapes.Add(BodyShape.From(col));
            }
        }

        // Setup 済みの状態から予測を進める（maxSteps = ceil((leadTime + 1) / Dt)）。
        // 返り値はこの区間で立てる面に着いたかどうか。
        public static bool Run(Vector3 offset, Vector3 vel, float sinceGrounded, float gravityScale, float sgCap, int zeroSteps, int maxSteps, List<StepState>? record, out Impact impact)
        {
            impact = default;
            float dt = Dt;
            // Each iteration integrates one fixed step and then checks for contact along that
            // step's movement.
            for (int step = 0; step < maxSteps; step++)
            {
                float veloY = vel.y;
                // sinceGrounded advances only while it is below 1 s or the body falls faster than
                // 1 m/s. It is then capped by sgCap, which is infinite without balloons.
                if (sinceGrounded < 1f || vel.y < -1f) sinceGrounded += dt;
                sinceGrounded = Mathf.Min(sinceGrounded, sgCap);

                float gravity = 0f;
                if (s_customGravity)
                {
                    // The gravity curve is sampled at scaled sinceGrounded. A jump blends from
                    // jumpGravity toward maxGravity; otherwise the blend starts from 0.
                    float curveT = s_m.jumpGravityCurve.Evaluate(sinceGrounded * s_m.gravityCurveSpeed);
                    gravity = s_jumping
                        ? Mathf.Lerp(s_m.jumpGravity, s_m.maxGravity, curveT)
                        : Mathf.Lerp(0f, s_m.maxGravity, curveT);
                }

                // モデル: velocity ← (velocity × dragMul + (重力 + 移動力) × dt) × dampMul
                vel *= s_dragMul;
                vel += (new Vector3(0f, gravity * gravityScale + s_unityG, 0f) + s_moveAccel) * dt;
                vel *= s_dampMul;

                Vector3 stepOffset = vel * dt;
                float stepDist = stepOffset.magnitude;
                // Broad phase: a sphere at the middle of the step, enlarged by half the step
                // length, covers the whole swept body. Per-shape casts run only when it overlaps
                // terrain. Steps shorter than 1e-6 m skip collision entirely.
                if (stepDist > 1e-6f &&
                    Physics.CheckSphere(s_bodyCenter + offset + stepOffset * 0.5f, s_bodyRadius + stepDist * 0.5f,
                        s_mask, QueryTriggerInteraction.Ignore)) // 外接球で候補を絞ってから形状ごとにキャストする
                {
                    // Casts along the unit direction of this step for exactly the step length.
                    var tHit = CastFirstContact(offset, stepOffset / stepDist, stepDist);
                    if (tHit.collided)
                    {
                        // A hit counts as landing when its normal is within 50 degrees of straight
                        // up.
                        if (Vector3.Angle(Vector3.up, tHit.normal) < MaxStandAngle)
                        {
                            impact.Step = step;
                            impact.Time = (step + 2) * dt;
                            impact.Speed = -veloY;
                            // One more step is added to sinceGrounded, still capped, as the value
                            // at the moment of landing.
                            impact.SinceGrounded = Mathf.Min(sinceGrounded + dt, sgCap);
                            // The straight-line distance to the start of this step plus the hit
                            // distance. An offset of (0, -3, 4) with a hit at 0.5 gives 5 + 0.5 =
                            // 5.5.
                            impact.Distance = offset.magnitude + tHit.dist;
                            return true;
                        }
                        // 急な面に腰より下で当たる場合は予測を打ち切る
                        if (tHit.point.y < s_hipY + offset.y) return false;
                    }
                }

                offset += stepOffset;
                // For the first zeroSteps steps the velocity is reset after moving; Update passes
                // 0, so this has no effect there.
                if (step < zeroSteps) vel = Vector3.zero;

                record?.Add(new StepState { Offset = offset, SinceGrounded = sinceGrounded });
            }
            // When no standing surface is found within maxSteps, this returns false and impact
            // keeps its default values.
            return false;
        }

        // 体部位の形状を dir 方向へキャストし、最も近い接触を返す。
        private static (bool collided, float dist, Vector3 normal, Vector3 point) CastFirstContact(Vector3 offset, Vector3 dir, float dist)
        {
            // Keeps the hit with the smallest distance across all shapes and returns that hit's
            // distance, normal and point.
            var mask = s_mask;
            bool anyHit = false;
            RaycastHit closest = default;
            for (int i = 0; i < s_shapes.Count; i++)
            {
                if (!s_shapes[i].Cast(offset, dir, dist, mask, out var hit)) continue;
                if (!anyHit || hit.distance < closest.distance)
                {
                    closest = hit;
                    anyHit = true;
                }
            }
            return anyHit ? (true, closest.distance, closest.normal, closest.point) : (false, 0f, default, default);
        }
    }
}
