/*
 * Drives an on-screen teleport portal effect that is built once on its own overlay canvas and then
 * animated frame by frame. A caller runs Show to reset everything and enter Forming, then feeds
 * SetProgress, SetStatus and SetHint while charging, calls Complete to start the burst, and calls
 * FadeOut to leave. UpdateVisual must run every frame, because all animation, fading and the final
 * Hide happen there. Each frame ComputeAnchor projects a point in front of the player onto the
 * canvas, and that point both places and sizes the portal and enables the turret beams; when
 * projection fails, a fixed default spot is used and the beams stay hidden. All state is static,
 * so only one portal exists at a time.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace StationTeleport
{
    /// <summary>
    /// Warp-gate teleport VFX: layered vortex rings + charging progress + burst.
    /// Shoots two beams from the player's turrets to the portal.
    /// </summary>
    internal static class PortalVfx
    {
        /// <summary>
        /// Radius in the portal's unscaled 400x400 space. UpdateVisualInternal divides the anchor
        /// radius by it to get the portal scale, and sparks orbit at multiples of it (r = UnitR *
        /// u).
        /// </summary>
        private const float UnitR = 200f; // particle orbit radius (unit space)
        /// <summary>
        /// Sizes every per-particle array below and the number of spark images Ensure creates.
        /// </summary>
        private const int ParticleCount = 22;
        /// <summary>
        /// The overlay canvas made by EnsureOwnCanvas; it is also read to pick the camera used for
        /// screen-to-canvas conversion.
        /// </summary>
        private static Canvas _canvas;
        /// <summary>
        /// Stays null until Ensure succeeds, so Show and UpdateVisualInternal do nothing before the
        /// UI exists.
        /// </summary>
        private static GameObject _root;
        private static RectTransform _rootRT;
        private static CanvasGroup _group;
        /// <summary>
        /// Container for every ring, vortex and spark layer; it is moved and scaled as one unit, so
        /// its children are laid out in unscaled units.
        /// </summary>
        private static RectTransform _portal;

        // Layers
        private static Image _glow;
        private static Image _vortexA;
        private static Image _vortexB;
        private static Image _midGlow;
        private static Image _outerRing;
        private static Image _ringTrack;
        private static Image _ringProgress;
        private static Image _core;
        private static Image _shock;
        private static Image _flash;
        /// <summary>
        /// RawImage is used so uvRect can be scrolled to stream the beam texture.
        /// </summary>
        private static RawImage _beamLGlow;
        private static RawImage _beamLCore;
        private static RawImage _beamRGlow;
        private static RawImage _beamRCore;
        private static Image _muzzleL;
        private static Image _muzzleR;
        /// <summary>
        /// Set only when ComputeAnchor's projection succeeds this frame; UpdateBeams uses
        /// _portalCanvasPos as the beam target only while this is true.
        /// </summary>
        private static bool _portalPosValid;
        private static Vector2 _portalCanvasPos;

        // Labels
        private static Text _titleText;
        private static Text _statusText;
        private static Text _hintText;

        private static readonly Color ColCyan = new Color(0.30f, 0.82f, 1f, 1f);
        private static readonly Color ColCyanLight = new Color(0.74f, 0.94f, 1f, 1f);
        private static readonly Color ColComplete = new Color(0.45f, 1f, 0.8f, 1f);
        private static readonly Color ColStatus = new Color(0.80f, 0.90f, 0.98f, 0.96f);
        private static readonly Color ColHint = new Color(0.52f, 0.64f, 0.74f, 0.92f);

        // Particles
        private static readonly Color[] ParticlePalette =
        {
            new Color(0.45f, 0.92f, 1f, 1f), new Color(0.85f, 0.97f, 1f, 1f), new Color(0.62f, 0.62f, 1f, 1f),
        };
        /// <summary>
        /// Parallel arrays indexed by particle: transforms and images are filled once in Ensure,
        /// while angle, seed, speed and colour are re-rolled by ResetParticles on each Show.
        /// </summary>
        private static readonly RectTransform[] _pRT = new RectTransform[ParticleCount];
        private static readonly Image[] _pImg = new Image[ParticleCount];
        private static readonly float[] _pAngle = new float[ParticleCount];
        private static readonly float[] _pSeed = new float[ParticleCount];
        private static readonly float[] _pSpeed = new float[ParticleCount];
        private static readonly Color[] _pCol = new Color[ParticleCount];

        /// <summary>
        /// Show enters Forming; Complete and FadeOut change the state only when it is not Hidden;
        /// Hide or a finished fade returns to Hidden from any state.
        /// </summary>
        private enum State { Hidden, Forming, Complete, Fading }
        private static State _state = State.Hidden;
        /// <summary>
        /// When true, ComputeAnchor and ProjectWorldToCanvas return early, so the portal sits at
        /// the default spot and no beams are drawn.
        /// </summary>
        private static bool _screenFallback;
        /// <summary>
        /// Opacity of the whole group: it ramps up in Forming and Complete and falls as the fade
        /// runs.
        /// </summary>
        private static float _alpha;
        /// <summary>
        /// Displayed progress from 0 to 1, eased by SetProgress; nearly every size, colour and
        /// speed below is derived from it.
        /// </summary>
        private static float _shown;
        /// <summary>
        /// Unscaled seconds since Show, with each frame's step capped at 0.1.
        /// </summary>
        private static float _age;
        /// <summary>
        /// Seconds since Complete; it keeps running during Fading so the outward spark burst
        /// continues while fading.
        /// </summary>
        private static float _burstTime;
        private static float _fadeStart;
        /// <summary>
        /// Replaced by FadeOut; the initial value only matters if Fading were reached without
        /// FadeOut.
        /// </summary>
        private static float _fadeDur = 0.45f;
        /// <summary>
        /// Rotation accumulators in degrees; accumulating them means a change in speed does not
        /// make the rings jump.
        /// </summary>
        private static float _rotA;
        private static float _rotB;
        private static float _rotRing;

        private static string _targetLabel = "";
        private static string _status = "";
        private static string _hint = "";

        internal static bool IsVisible => _state != State.Hidden;
        /// <summary>
        /// Makes sure only the first frame after each Show logs its anchor and scale.
        /// </summary>
        private static bool _diagLogged;

        /// <summary>
        /// Builds the UI on first use, then resets every animation value so a repeated Show
        /// restarts from zero. If UIRoot or its overlay canvas is not ready, _root stays null and
        /// the call does nothing.
        /// </summary>
        internal static void Show(string targetLabel, bool screenFallback)
        {
            Ensure();
            if (_root == null) return;
            _screenFallback = screenFallback;
            _targetLabel = targetLabel ?? "";
            _status = "";
            _hint = "";
            _shown = 0f;
            _age = 0f;
            _burstTime = 0f;
            _alpha = 0f;
            _diagLogged = false;
            _state = State.Forming;
            _root.SetActive(true);
            // Moves the root to the end of its siblings so it draws above the rest of the canvas.
            _root.transform.SetAsLastSibling();
            _group.alpha = 0f;
            // The font is assigned only while the title has none; if UiKit.GameFont returns null,
            // all three texts stay without a font and the next Show tries again.
            if (_titleText.font == null)
            {
                Font f = UiKit.GameFont();
                if (f != null)
                {
                    _titleText.font = f;
                    _statusText.font = f;
                    _hintText.font = f;
                }
            }
            _titleText.text = "空间通道生成中";
            _titleText.color = ColCyanLight;
            _statusText.text = _targetLabel;
            _hintText.text = "";
            _ringProgress.fillAmount = 0f;
            _ringProgress.color = ColCyan;
            _flash.color = new Color(0.9f, 0.98f, 1f, 0f);
            _shock.color = new Color(0.55f, 1f, 0.9f, 0f);
            _rotA = 0f;
            _rotB = 0f;
            _rotRing = 0f;
            _portalPosValid = false;
            // Gives the sparks fresh random angles, speeds and colours so repeated portals differ.
            ResetParticles();
            // Lays out the first frame right away, which also advances _age by one frame's delta.
            UpdateVisual();
        }

        /// <summary>
        /// Status is shown only while Forming, joined to the target label in UpdateVisualInternal.
        /// </summary>
        internal static void SetStatus(string text) => _status = text ?? "";
        internal static void SetHint(string text) => _hint = text ?? "";

        /// <summary>
        /// Meant to be called each frame with that frame's delta. A higher target is approached at
        /// rate 5.5 per second: from 0 toward 1 with dt 0.02 the factor is 0.11, giving 0.11 and
        /// then 0.2079 on the next frame. Once dt reaches about 0.18 the factor clamps to 1 and the
        /// value jumps straight to the target.
        /// </summary>
        internal static void SetProgress(float target, float dt)
        {
            if (_state == State.Hidden) return;
            target = Mathf.Clamp01(target);
            // Ease toward higher targets; snap down to lower ones.
            if (target > _shown) _shown += (target - _shown) * Mathf.Clamp01(dt * 5.5f);
            else if (target < _shown) _shown = target;
        }

        /// <summary>
        /// Fills the ring and switches it to the completion colour; the pop, flash and shock
        /// effects are then timed from the reset _burstTime.
        /// </summary>
        internal static void Complete()
        {
            if (_state == State.Hidden) return;
            _state = State.Complete;
            _burstTime = 0f;
            _shown = 1f;
            _ringProgress.fillAmount = 1f;
            _ringProgress.color = ColComplete;
        }

        /// <summary>
        /// Fade time is measured on the real-time clock with a floor of 0.05 s. The call also works
        /// from Forming, in which case the Complete burst never plays.
        /// </summary>
        internal static void FadeOut(float duration)
        {
            if (_state == State.Hidden) return;
            _state = State.Fading;
            _fadeStart = Time.realtimeSinceStartup;
            _fadeDur = Mathf.Max(0.05f, duration);
        }

        /// <summary>
        /// Only deactivates the root and keeps every object, so the next Show reuses them; it also
        /// works before anything has been built.
        /// </summary>
        internal static void Hide()
        {
            _state = State.Hidden;
            _alpha = 0f;
            _shown = 0f;
            if (_root != null) _root.SetActive(false);
        }

        /// <summary>
        /// Must run every frame. Any exception hides the effect and logs a warning once, because
        /// the Hidden state makes later frames return early.
        /// </summary>
        internal static void UpdateVisual()
        {
            try { UpdateVisualInternal(); }
            catch (Exception e)
            {
                Hide();
                if (Plugin.Log != null) Plugin.Log.LogWarning("通道特效刷新异常: " + e.Message);
            }
        }

        private static void UpdateVisualInternal()
        {
            if (_state == State.Hidden || _root == null) return;
            // Unscaled time keeps the effect moving when the game's time scale changes, and the
            // 0.1 cap keeps a frame hitch from jumping the rotations and age.
            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.1f);
            float time = Time.realtimeSinceStartup;
            _age += dt;
            float exitK = 0f; // 0 = normal; grows while leaving to make it feel like we flew into the portal
            if (_state == State.Complete || _state == State.Fading) _burstTime += dt;

            if (_state == State.Fading)
            {
                // Fraction of the fade that has elapsed. With a 0.45 s fade, 0.225 s in gives
                // exitK 0.5, alpha 0.5 and an exit scale of 1.08.
                exitK = _fadeDur > 0.001f ? Mathf.Clamp01((time - _fadeStart) / _fadeDur) : 1f;
                _alpha = 1f - exitK;
                if (exitK >= 1f)
                {
                    Hide();
                    return;
                }
            }
            else
            {
                // Fades in at 9 per second, reaching full opacity in about 0.11 s.
                _alpha = Mathf.MoveTowards(_alpha, 1f, dt * 9f);
            }
            _group.alpha = _alpha;

            // Returns the default centre and 155 radius whenever projection is unavailable.
            ComputeAnchor(out Vector2 pos, out float radius);
            if (!_diagLogged)
            {
                _diagLogged = true;
                if (Plugin.Log != null)
                    Plugin.Log.LogInfo("通道特效首帧: anchor=" + pos + " radius=" + radius
                        + " rootRect=" + (_rootRT != null ? _rootRT.rect.size.ToString() : "-")
                        + " scale=" + (_root != null ? _root.transform.localScale.ToString() : "-"));
            }
            float p = Mathf.Clamp01(_shown);
            // Cubic ease-out of progress: p 0.5 gives 0.875, so scaleC = 0.34 + 0.66 * 0.875 =
            // 0.9175 before the breathing term.
            float ease = 1f - Mathf.Pow(1f - p, 3f);
            float scaleC = 0.34f + 0.66f * ease;
            // Slow breathing of plus or minus 2%.
            scaleC *= 1f + 0.02f * Mathf.Sin(_age * 4.2f);
            // Completion pop: over the first 0.22 s the scale rises by up to 10% at 0.11 s and
            // settles back.
            if (_state == State.Complete && _burstTime < 0.22f)
                scaleC *= 1f + 0.10f * Mathf.Sin((_burstTime / 0.22f) * Mathf.PI);
            float exitScale = 1f + 0.16f * exitK; // grow slightly while leaving
            // With the default radius 155 the factor is 0.775, so at full progress the 400-unit
            // portal spans 310 units, matching that radius.
            float finalScale = (radius / UnitR) * scaleC * exitScale;
            _portal.anchoredPosition = pos;
            _portal.localScale = new Vector3(finalScale, finalScale, 1f);
            // The labels hang below the portal using the unscaled radius, so they do not bounce
            // with the pop or breathing; title, status and hint are stacked downward.
            _titleText.rectTransform.anchoredPosition = pos + new Vector2(0f, -(radius * 1.06f + 14f));
            _statusText.rectTransform.anchoredPosition = pos + new Vector2(0f, -(radius * 1.06f + 42f));
            _hintText.rectTransform.anchoredPosition = pos + new Vector2(0f, -(radius * 1.06f + 64f));
            // Spin multiplier runs from 0.55 at p 0 to 2.1 at p 1; the vortexes and outer ring
            // turn at different base rates.
            float speedMul = 0.55f + 1.55f * p;
            _rotA += dt * 55f * speedMul;
            _rotB -= dt * 92f * speedMul;
            _rotRing += dt * 16f * speedMul;
            _vortexA.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -_rotA);
            _vortexB.rectTransform.localRotation = Quaternion.Euler(0f, 0f, _rotB);
            _outerRing.rectTransform.localRotation = Quaternion.Euler(0f, 0f, _rotRing);
            float flow = 0.5f + 0.5f * Mathf.Sin(_age * 6.4f);
            float pulse = 0.5f + 0.5f * Mathf.Sin(_age * 3.1f + 1.3f);
            Color accent = Color.Lerp(new Color(0.14f, 0.55f, 1f, 1f), new Color(0.36f, 0.9f, 1f, 1f), p);
            // Once Forming ends, the accent shifts 75% toward the completion colour.
            if (_state != State.Forming) accent = Color.Lerp(accent, ColComplete, 0.75f);
            _glow.rectTransform.localScale = Vector3.one * (0.86f + 0.20f * ease + 0.05f * flow);
            _glow.color = new Color(accent.r, accent.g, accent.b, 0.34f + 0.26f * p + 0.06f * flow);
            _vortexA.color = new Color(accent.r, accent.g, accent.b, 0.42f + 0.52f * p);
            Color depth = Color.Lerp(new Color(0.5f, 0.42f, 1f, 1f), accent, 0.35f);
            _vortexB.color = new Color(depth.r, depth.g, depth.b, 0.34f + 0.36f * p);
            _midGlow.rectTransform.localScale = Vector3.one * (0.82f + 0.28f * ease + 0.06f * pulse);
            _midGlow.color = new Color(0.35f, 0.76f, 1f, 0.24f + 0.36f * p + 0.08f * pulse);
            _outerRing.rectTransform.localScale = Vector3.one * (0.92f + 0.10f * ease + 0.02f * flow);
            _outerRing.color = new Color(accent.r, accent.g, accent.b, 0.52f + 0.40f * p);
            _ringTrack.color = new Color(0.24f, 0.50f, 0.70f, 0.20f + 0.12f * p);
            // Fill follows _shown every frame, so after Complete it stays full only while
            // SetProgress is not fed a lower target.
            _ringProgress.fillAmount = p;
            // The progress ring shimmers only while Forming; in other states it keeps the colour
            // Complete set.
            if (_state == State.Forming)
                _ringProgress.color = Color.Lerp(new Color(0.20f, 0.68f, 1f, 1f), new Color(0.62f, 0.94f, 1f, 1f), flow);
            _core.rectTransform.localScale = Vector3.one * (0.52f + 0.68f * p) * (1f + 0.12f * flow);
            Color coreCol = Color.Lerp(new Color(0.55f, 0.86f, 1f, 1f), new Color(1f, 1f, 1f, 1f), 0.35f + 0.55f * p);
            _core.color = new Color(coreCol.r, coreCol.g, coreCol.b, 0.50f + 0.45f * p + 0.05f * flow);
            // Burst: the flash fades over 0.30 s while it grows from 0.65 to 1.5 by 0.26 s; the
            // shock ring fades over 0.52 s while expanding with an ease-out from 0.95 to 2.1.
            if (_state == State.Complete)
            {
                float bt = _burstTime;
                float flash = Mathf.Clamp01(1f - bt / 0.30f);
                float flashS = Mathf.Clamp01(bt / 0.26f);
                _flash.color = new Color(0.9f, 0.98f, 1f, 0.85f * flash);
                _flash.rectTransform.localScale = Vector3.one * (0.65f + 0.85f * flashS);
                float shk = Mathf.Clamp01(bt / 0.52f);
                _shock.color = new Color(0.55f, 1f, 0.9f, 0.85f * (1f - shk));
                _shock.rectTransform.localScale = Vector3.one * (0.95f + 1.15f * (1f - Mathf.Pow(1f - shk, 3f)));
            }
            else
            {
                // In Forming the flash is invisible; during Fading it is a faint glow that dims
                // with exitK and grows from 1.3 to 1.7.
                _flash.color = new Color(0.9f, 0.98f, 1f, _state == State.Fading ? 0.35f * (1f - exitK) : 0f);
                _shock.color = new Color(0.55f, 1f, 0.9f, 0f);
                if (_state == State.Fading) _flash.rectTransform.localScale = Vector3.one * (1.3f + 0.4f * exitK);
            }

            // Runs after ComputeAnchor so the beams read this frame's anchor and validity flag.
            UpdateBeams(radius, p);
            UpdateParticles(p);
            if (_state == State.Forming)
            {
                // Cycles 1 to 3 dots at 2.2 steps per second: at _age 1.0, (int)2.2 = 2, 2 % 3 =
                // 2, giving 3 dots.
                int dots = 1 + (int)(_age * 2.2f) % 3;
                int pct = Mathf.RoundToInt(p * 100f);
                _titleText.text = "空间通道生成中" + new string('.', dots) + "  " + pct + "%";
                _titleText.color = ColCyanLight;
                string line = _targetLabel;
                // The status is joined to the label with a separator, or shown alone when the
                // label is empty.
                if (!string.IsNullOrEmpty(_status)) line = string.IsNullOrEmpty(line) ? _status : line + " · " + _status;
                _statusText.text = line;
                _statusText.color = ColStatus;
                _hintText.text = _hint;
                _hintText.color = ColHint;
            }
            else if (_state == State.Complete)
            {
                // In Fading, none of these branches runs, so the texts keep what the last state
                // wrote.
                _titleText.text = "空间通道已开启";
                _titleText.color = ColComplete;
                _statusText.text = "正在传送…";
                _statusText.color = ColStatus;
                _hintText.text = "";
            }
        }

        /// <summary>
        /// Spreads the sparks evenly around the circle (22 steps of about 0.286 rad) and adds up to
        /// 0.9 rad of random jitter to each.
        /// </summary>
        private static void ResetParticles()
        {
            for (int i = 0; i < ParticleCount; i++)
            {
                _pAngle[i] = i / (float)ParticleCount * Mathf.PI * 2f + UnityEngine.Random.value * 0.9f;
                _pSeed[i] = UnityEngine.Random.value;
                _pSpeed[i] = 0.55f + UnityEngine.Random.value * 0.95f;
                _pCol[i] = ParticlePalette[UnityEngine.Random.Range(0, ParticlePalette.Length)];
            }
        }

        /// <summary>
        /// In Forming, each spark's phase falls over time, so its radius runs inward from UnitR to
        /// 0.18 * UnitR and then wraps, with sin(phase * pi) fading it in and out at both ends. In
        /// the burst states the radius grows with _burstTime instead, so sparks fly outward and
        /// fade between u 1 and 1.35; with seed 0 and speed 1, u = 0.30 + 1.5 * bt reaches 1 at
        /// about 0.47 s and the spark is gone at 0.7 s.
        /// </summary>
        private static void UpdateParticles(float p)
        {
            float speedMul = 0.55f + 1.45f * p;
            float phaseMul = 0.10f + 0.20f * p;
            bool burst = _state == State.Complete || _state == State.Fading;
            float bt = _burstTime;
            for (int i = 0; i < ParticleCount; i++)
            {
                RectTransform rt = _pRT[i];
                // Skips sparks that were never built.
                if (rt == null) continue;
                // Each spark orbits at its own speed, sped up by progress.
                float theta = _pAngle[i] + _age * _pSpeed[i] * speedMul;
                float u, life;
                if (burst)
                {
                    u = 0.30f + _pSeed[i] * 0.55f + bt * (0.85f + _pSpeed[i] * 0.65f);
                    life = u <= 1f ? 1f : Mathf.Clamp01(1f - (u - 1f) / 0.35f);
                    if (u > 1.35f) life = 0f;
                }
                else
                {
                    float phase = Mathf.Repeat(_pSeed[i] - _age * phaseMul * _pSpeed[i] * 2.4f, 1f);
                    u = 0.18f + 0.82f * phase;
                    life = Mathf.Sin(phase * Mathf.PI);
                }
                float r = UnitR * u;
                rt.anchoredPosition = new Vector2(Mathf.Cos(theta) * r, Mathf.Sin(theta) * r);
                float twinkle = 0.65f + 0.35f * Mathf.Sin(_age * (3.5f + _pSpeed[i] * 3f) + _pAngle[i] * 5f);
                Color col = _pCol[i];
                // Opacity multiplies lifetime, a progress term from 0.35 to 1 and a per-spark
                // twinkle from 0.3 to 1.
                col.a = Mathf.Clamp01(life * (0.35f + 0.65f * p) * twinkle);
                _pImg[i].color = col;
            }
        }

        /// <summary>Place the portal at a point in front of the player, projected to Canvas local space; otherwise keep a default screen position.</summary>
        private static void ComputeAnchor(out Vector2 localPos, out float radiusPx)
        {
            // These defaults are what every early return leaves, including screen-fallback mode.
            localPos = new Vector2(0f, -10f);
            radiusPx = 155f;
            // Cleared first so the beams hide unless this frame's projection gets all the way
            // through.
            _portalPosValid = false;
            if (_screenFallback || _canvas == null || _rootRT == null) return;
            Player player = GameMain.mainPlayer;
            Camera cam = GameCamera.main != null ? GameCamera.main : Camera.main;
            if (player == null || cam == null) return;

            Transform pt = player.transform;
            Vector3 up = pt.up;
            // Falls back to world up when the player's up vector is degenerate.
            up = up.sqrMagnitude > 0.0001f ? up.normalized : Vector3.up;
            Vector3 forward = player.forward;
            // The facing is flattened against the player's up; if it is vertical, the camera's
            // forward and then its right are tried instead.
            forward = Vector3.ProjectOnPlane(forward, up);
            if (forward.sqrMagnitude < 0.0001f)
            {
                forward = Vector3.ProjectOnPlane(cam.transform.forward, up);
                if (forward.sqrMagnitude < 0.0001f) forward = Vector3.ProjectOnPlane(cam.transform.right, up);
            }
            if (forward.sqrMagnitude < 0.0001f) return;
            forward.Normalize();

            // A point 1.9 units above the player and 6.5 units ahead of it.
            Vector3 world = pt.position + up * 1.9f + forward * 6.5f;
            Vector3 right = cam.transform.right;
            Vector3 sA = cam.WorldToScreenPoint(world);
            // A second point 2.2 world units along the camera's right; the on-screen distance
            // between the two projections becomes the portal radius, so it shrinks with camera
            // distance.
            Vector3 sB = cam.WorldToScreenPoint(world + right * 2.2f);
            // A depth at or below 0.05 means the point is behind or right at the camera, so its
            // screen position is meaningless.
            if (sA.z <= 0.05f || sB.z <= 0.05f) return;

            // Screen-point conversion needs a null camera for an overlay canvas and the canvas
            // camera otherwise.
            Camera uiCam = _canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : _canvas.worldCamera;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_rootRT, sA, uiCam, out Vector2 la))
                return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_rootRT, sB, uiCam, out Vector2 lb))
                return;

            float px = Vector2.Distance(la, lb);
            // Projected sizes outside 30 to 900 units are rejected and the defaults are kept.
            if (px < 30f || px > 900f) return;

            Rect rootRect = _rootRT.rect;
            // Uses 1080 as the reference height when the root rect is not laid out yet.
            float refH = rootRect.height > 100f ? rootRect.height : 1080f;
            float rMin = Mathf.Min(88f, refH * 0.08f);
            float rMax = Mathf.Min(240f, refH * 0.24f);
            // For a height of 1080: rMin = min(88, 86.4) = 86.4 and rMax = min(240, 259.2) = 240,
            // so a projected 300 becomes 240. Max(rMin + 1, rMax) keeps the range non-empty.
            radiusPx = Mathf.Clamp(px, rMin, Mathf.Max(rMin + 1f, rMax));

            // Soft clamp inside root so it never leaves the screen
            float minX = Mathf.Max(0f, rootRect.width * 0.5f - radiusPx * 0.35f);
            // The centre is kept within plus or minus minX and minY of the root centre; at 1920
            // wide with radius 155, minX = 960 - 54.25 = 905.75.
            float minY = Mathf.Max(0f, rootRect.height * 0.5f - radiusPx * 0.35f);
            float cx = Mathf.Clamp(la.x, -minX, minX);
            float cy = Mathf.Clamp(la.y, -minY, minY);
            localPos = new Vector2(cx, cy);
            // Kept for UpdateBeams as the beam target.
            _portalCanvasPos = localPos;
            _portalPosValid = true;
        }

        /// <summary>
        /// Beams show only in Forming and Complete, with a valid anchor and a player animator; in
        /// every other case all four beam graphics and both muzzles are made transparent.
        /// </summary>
        private static void UpdateBeams(float radiusPx, float p)
        {
            bool live = _state == State.Forming || _state == State.Complete;
            if (!live || !_portalPosValid)
            {
                HideAllBeams();
                return;
            }
            Player player = GameMain.mainPlayer;
            if (player == null || player.animator == null)
            {
                HideAllBeams();
                return;
            }

            const float TurretReady = 0.06f;
            // Beams start 0.06 s after Show and fade in over 0.2 s: at _age 0.16 they are at half
            // strength.
            float visible = Mathf.Clamp01((_age - TurretReady) / 0.2f);
            if (visible <= 0f)
            {
                HideAllBeams();
                return;
            }

            // Critical charge jitter
            float jitter = 0.86f + 0.10f * Mathf.Sin(_age * 43f) + 0.06f * Mathf.Sin(_age * 71f + 1.7f);
            // Charge rises from 0.45 to 1 with progress; in Complete it starts at 1.72 and settles
            // to 1.12 over 0.26 s, so alpha can pass 1 until UpdateBeamOne clamps it.
            float charge = 0.45f + 0.55f * p;
            float boost = 0f;
            if (_state == State.Complete)
            {
                boost = Mathf.Clamp01(1f - _burstTime / 0.26f);
                charge = 1.12f + 0.6f * boost;
            }
            float baseAlpha = visible * jitter * charge;
            // Texture scroll offset wrapping at 1, at 1.85 cycles per second.
            float flow = Mathf.Repeat(_age * 1.85f, 1f);
            float shimmer = 1f + 0.07f * Mathf.Sin(_age * 31f);
            // Beams ignite together (no left/right stagger)
            UpdateBeamOne(_beamLGlow, _beamLCore, _muzzleL, player.animator.skillLeftTurretBone,
                _portalCanvasPos, radiusPx, p, baseAlpha * 0.66f, 0.58f * shimmer, flow, boost);
            // The right beam gets full alpha and width, while the left call passes 66% alpha and
            // 58% width.
            UpdateBeamOne(_beamRGlow, _beamRCore, _muzzleR, player.animator.skillRightTurretBone,
                _portalCanvasPos, radiusPx, p, baseAlpha, 1f * shimmer, flow, boost);
        }

        /// <summary>
        /// Draws one beam as two stretched rects, glow and core, centred on the midpoint between
        /// the turret bone's canvas position and the portal, as long as that distance and rotated
        /// along it, plus a muzzle glow at the turret end.
        /// </summary>
        private static void UpdateBeamOne(RawImage glow, RawImage core, Image muzzle,
            Transform bone, Vector2 target, float radiusPx, float p, float alpha, float widthScale,
            float flow, float flare)
        {
            if (bone == null) { HideBeam(glow, core, muzzle); return; }
            Vector2 start;
            if (!ProjectWorldToCanvas(bone.position, out start))
            {
                HideBeam(glow, core, muzzle);
                return;
            }
            Vector2 d = target - start;
            float len = d.magnitude;
            // Beams shorter than 12 units are hidden rather than drawn with a near-zero length.
            if (len < 12f) { HideBeam(glow, core, muzzle); return; }

            float ang = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
            Vector2 mid = (start + target) * 0.5f;

            // Core thickness, at least 2.5: radius 155, width scale 1, p 1 and no flare give 155 *
            // 0.055 * 1.22 ≈ 10.4, and the glow is 4.4 times that, about 45.8.
            float coreWidth = Mathf.Max(2.5f, radiusPx * 0.055f * widthScale * (0.72f + 0.5f * p)) * (1f + 0.55f * flare);
            float glowWidth = coreWidth * 4.4f;
            // The texture repeats along the beam so its stripes keep a similar density: length 600
            // with radius 155 gives 600 / 131.75 ≈ 4.55 repeats, clamped to 1 to 9.
            float texScale = Mathf.Clamp(len / Mathf.Max(36f, radiusPx * 0.85f), 1f, 9f);

            SetupBeamRT(glow.rectTransform, mid, ang, new Vector2(len, glowWidth));
            SetupBeamRT(core.rectTransform, mid, ang, new Vector2(len, coreWidth));

            Color ac = Color.Lerp(new Color(0.22f, 0.66f, 1f, 1f), new Color(0.55f, 0.92f, 1f, 1f), p);
            glow.color = new Color(ac.r, ac.g, ac.b, Mathf.Clamp01(alpha * 0.55f));
            // The x offset of uvRect is the scrolling flow value, which makes the texture stream
            // along the beam.
            glow.uvRect = new Rect(flow, 0f, texScale, 1f);

            Color coreCol = Color.Lerp(new Color(0.72f, 0.94f, 1f, 1f), Color.white, 0.35f + 0.55f * p);
            core.color = new Color(coreCol.r, coreCol.g, coreCol.b, Mathf.Clamp01(alpha * 0.95f));
            core.uvRect = new Rect(flow, 0f, texScale, 1f);

            if (muzzle != null)
            {
                muzzle.rectTransform.anchoredPosition = start;
                // The muzzle size grows with radius, progress and the completion flare.
                float ms = radiusPx * (0.20f + 0.10f * p + 0.10f * flare) * widthScale;
                muzzle.rectTransform.sizeDelta = new Vector2(ms, ms);
                muzzle.color = new Color(0.72f, 0.95f, 1f, Mathf.Clamp01(alpha * 0.90f));
            }
        }

        /// <summary>
        /// With a centre pivot, placing the rect at the midpoint with width equal to the length
        /// makes it span from end to end.
        /// </summary>
        private static void SetupBeamRT(RectTransform rt, Vector2 mid, float ang, Vector2 size)
        {
            if (rt == null) return;
            rt.anchoredPosition = mid;
            rt.sizeDelta = size;
            rt.localRotation = Quaternion.Euler(0f, 0f, ang);
        }

        /// <summary>
        /// Only alpha is zeroed; colour, geometry and active state are left as they are.
        /// </summary>
        private static void HideBeam(RawImage glow, RawImage core, Image muzzle)
        {
            if (glow != null) glow.color = new Color(glow.color.r, glow.color.g, glow.color.b, 0f);
            if (core != null) core.color = new Color(core.color.r, core.color.g, core.color.b, 0f);
            if (muzzle != null) muzzle.color = new Color(muzzle.color.r, muzzle.color.g, muzzle.color.b, 0f);
        }

        private static void HideAllBeams()
        {
            HideBeam(_beamLGlow, _beamLCore, _muzzleL);
            HideBeam(_beamRGlow, _beamRCore, _muzzleR);
        }

        /// <summary>
        /// Same projection path as ComputeAnchor; it returns false in fallback mode, with no
        /// camera, for points behind the camera, or when conversion fails.
        /// </summary>
        private static bool ProjectWorldToCanvas(Vector3 world, out Vector2 local)
        {
            local = Vector2.zero;
            if (_screenFallback || _canvas == null || _rootRT == null) return false;
            Camera cam = GameCamera.main != null ? GameCamera.main : Camera.main;
            if (cam == null) return false;
            Vector3 sp = cam.WorldToScreenPoint(world);
            if (sp.z <= 0.05f) return false;
            Camera uiCam = _canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : _canvas.worldCamera;
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(_rootRT, sp, uiCam, out local);
        }

        /// <summary>
        /// Create our own full-screen Canvas instead of nesting under UIRoot's Canvas.
        /// Nested canvases inherit overlayCanvas.referenceResolution, which can make
        /// our elements tiny or off-screen. This mirrors overlayCanvas scaling.
        /// </summary>
        private static Canvas EnsureOwnCanvas(UIRoot uiRoot)
        {
            // The canvas is created once and reused by later calls.
            if (_canvas != null) return _canvas;
            Canvas outer = uiRoot.overlayCanvas;
            if (outer == null) return null;

            var go = new GameObject("station-portal-canvas", typeof(RectTransform));
            // Placed as a sibling of the game's overlay canvas under the same parent, or under
            // UIRoot when that canvas has no parent.
            Transform parent = outer.transform.parent != null ? outer.transform.parent : uiRoot.transform;
            go.transform.SetParent(parent, false);
            go.transform.SetAsLastSibling();
            // Uses the overlay canvas's layer so the game's UI culling treats it the same way.
            go.layer = outer.gameObject.layer;

            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.localScale = Vector3.one;

            Canvas c = go.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.worldCamera = null;
            c.planeDistance = 20f;
            c.sortingLayerID = outer.sortingLayerID;
            int order = 0;
            // Sorts 50 above the higher of the two overlay canvases: orders 10 and 30 give 80.
            if (uiRoot.overlayCanvas != null) order = Mathf.Max(order, uiRoot.overlayCanvas.sortingOrder + 50);
            if (uiRoot.overlayCanvasTop != null) order = Mathf.Max(order, uiRoot.overlayCanvasTop.sortingOrder + 50);
            c.sortingOrder = order;

            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            CanvasScaler outerScaler = outer.GetComponent<CanvasScaler>();
            // Copying the game's scaler makes canvas units match the game UI; without one,
            // constant pixel size is scaled by screen height over 1080 and never below 1, so 1440
            // pixels tall gives about 1.33.
            if (outerScaler != null)
            {
                scaler.uiScaleMode = outerScaler.uiScaleMode;
                scaler.referenceResolution = outerScaler.referenceResolution;
                scaler.screenMatchMode = outerScaler.screenMatchMode;
                scaler.matchWidthOrHeight = outerScaler.matchWidthOrHeight;
                scaler.scaleFactor = outerScaler.scaleFactor;
                scaler.referencePixelsPerUnit = outerScaler.referencePixelsPerUnit;
                scaler.dynamicPixelsPerUnit = outerScaler.dynamicPixelsPerUnit;
            }
            else
            {
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
                scaler.scaleFactor = Mathf.Max(1f, Screen.height / 1080f);
            }

            go.AddComponent<GraphicRaycaster>();
            _canvas = c;
            if (Plugin.Log != null)
                Plugin.Log.LogInfo("通道画布已创建: 排序=" + c.sortingOrder + " 模式=" + c.renderMode
                    + " 参考分辨率=" + scaler.referenceResolution + " scale=" + scaler.scaleFactor
                    + " 屏幕=" + Screen.width + "x" + Screen.height);
            return _canvas;
        }

        // ------------------------------------------------------------------
        // Construction
        // ------------------------------------------------------------------

        private static void Ensure()
        {
            // The UI is built once; later calls return at once.
            if (_root != null) return;
            UIRoot uiRoot = UIRoot.instance;
            // When the UI is not ready nothing is built, and Show does nothing until a later call
            // succeeds.
            if (uiRoot == null) return;
            Canvas canvas = EnsureOwnCanvas(uiRoot);
            if (canvas == null) return;

            // Use our own overlay Canvas — nested canvases inherit a bad reference
            // resolution and make elements tiny.
            var go = new GameObject("station-portal-vfx", typeof(RectTransform));
            _root = go;
            go.layer = canvas.gameObject.layer;

            var rt = (RectTransform)go.transform;
            _rootRT = rt;
            rt.SetParent(canvas.transform, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.localScale = Vector3.one;
            // One alpha controls the whole effect, and the group neither blocks clicks nor takes
            // input.
            _group = go.AddComponent<CanvasGroup>();
            _group.alpha = 0f;
            _group.blocksRaycasts = false;
            _group.interactable = false;

            // Beams are laser RawImages streaming continuously toward UVs.x (period 1).
            Texture2D beamTex = PortalArt.BeamTexture();
            _beamLGlow = MakeRaw(rt, "beam-l-glow", beamTex, new Color(0.32f, 0.74f, 1f, 0f));
            _beamLCore = MakeRaw(rt, "beam-l-core", beamTex, new Color(0.82f, 0.96f, 1f, 0f));
            _beamRGlow = MakeRaw(rt, "beam-r-glow", beamTex, new Color(0.32f, 0.74f, 1f, 0f));
            _beamRCore = MakeRaw(rt, "beam-r-core", beamTex, new Color(0.88f, 0.98f, 1f, 0f));
            _muzzleL = MakeImage(rt, "muzzle-l", PortalArt.GlowSprite(), new Color(0.70f, 0.94f, 1f, 0f), 44f);
            _muzzleR = MakeImage(rt, "muzzle-r", PortalArt.GlowSprite(), new Color(0.78f, 0.96f, 1f, 0f), 56f);

            // 400x400 container, twice UnitR, that all portal layers are children of.
            var portalGO = new GameObject("portal", typeof(RectTransform));
            portalGO.layer = go.layer;
            _portal = (RectTransform)portalGO.transform;
            _portal.SetParent(rt, false);
            _portal.anchorMin = _portal.anchorMax = new Vector2(0.5f, 0.5f);
            _portal.pivot = new Vector2(0.5f, 0.5f);
            _portal.anchoredPosition = Vector2.zero;
            _portal.sizeDelta = new Vector2(400f, 400f);
            _portal.localScale = Vector3.one;

            // Layers stack in creation order: glow, both vortexes, mid glow, rings, core, sparks,
            // shock, and finally the flash on top.
            _glow = MakeImage(_portal, "glow", PortalArt.GlowSprite(), new Color(0.14f, 0.55f, 1f, 0.40f), 540f);
            _vortexB = MakeImage(_portal, "vortex-b", PortalArt.VortexB(), new Color(0.5f, 0.42f, 1f, 0.40f), 350f);
            // A negative x scale mirrors the second vortex sprite.
            _vortexB.rectTransform.localScale = new Vector3(-1f, 1f, 1f);
            _vortexA = MakeImage(_portal, "vortex-a", PortalArt.VortexA(), new Color(0.30f, 0.82f, 1f, 0.50f), 390f);
            _midGlow = MakeImage(_portal, "mid-glow", PortalArt.GlowSprite(), new Color(0.35f, 0.76f, 1f, 0.35f), 260f);
            _outerRing = MakeImage(_portal, "outer-ring", PortalArt.RingSprite(), new Color(0.40f, 0.9f, 1f, 0.6f), 424f);
            _ringTrack = MakeImage(_portal, "ring-track", PortalArt.RingSprite(), new Color(0.24f, 0.5f, 0.7f, 0.22f), 444f);
            _ringProgress = MakeImage(_portal, "ring-progress", PortalArt.RingSprite(), ColCyan, 444f);
            // Radial fill starting at the top and running clockwise as progress rises.
            _ringProgress.type = Image.Type.Filled;
            _ringProgress.fillMethod = Image.FillMethod.Radial360;
            _ringProgress.fillOrigin = 2; // top
            _ringProgress.fillClockwise = true;
            _ringProgress.fillAmount = 0f;
            _core = MakeImage(_portal, "core", PortalArt.GlowSprite(), new Color(0.8f, 0.95f, 1f, 0.6f), 128f);
            Sprite dot = PortalArt.DotSprite();
            for (int i = 0; i < ParticleCount; i++)
            {
                // Spark sizes are random between 7 and 17.
                float s = 7f + UnityEngine.Random.value * 10f;
                Image img = MakeImage(_portal, "spark-" + i, dot, new Color(0.7f, 0.95f, 1f, 0f), s);
                _pImg[i] = img;
                _pRT[i] = img.rectTransform;
            }
            _shock = MakeImage(_portal, "shock", PortalArt.RingSprite(), new Color(0.55f, 1f, 0.9f, 0f), 404f);
            _flash = MakeImage(_portal, "flash", PortalArt.GlowSprite(), new Color(0.9f, 0.98f, 1f, 0f), 480f);

            // Texts sit under the root rather than the portal so they are not scaled with it.
            _titleText = UiKit.CreateText(rt, "portal-title", 18, ColCyanLight, TextAnchor.MiddleCenter, FontStyle.Bold);
            SetupText(_titleText, new Vector2(480f, 26f));
            _statusText = UiKit.CreateText(rt, "portal-status", 13, ColStatus, TextAnchor.MiddleCenter, FontStyle.Normal);
            SetupText(_statusText, new Vector2(680f, 20f));
            _hintText = UiKit.CreateText(rt, "portal-hint", 11, ColHint, TextAnchor.MiddleCenter, FontStyle.Normal);
            SetupText(_hintText, new Vector2(440f, 16f));

            // Hidden until Show activates it.
            _root.SetActive(false);
        }

        /// <summary>
        /// Creates a centre-anchored RawImage with zero size that UpdateBeamOne later sizes and
        /// rotates; it is not a raycast target.
        /// </summary>
        private static RawImage MakeRaw(Transform parent, string name, Texture2D tex, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            // Manual sizing; center pivot
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = Vector2.zero;
            rt.localScale = Vector3.one;
            var ri = go.AddComponent<RawImage>();
            ri.texture = tex;
            ri.color = color;
            ri.raycastTarget = false;
            return ri;
        }

        /// <summary>
        /// Creates a square Image of the given size, centred on its parent and ignored by raycasts.
        /// </summary>
        private static Image MakeImage(Transform parent, string name, Sprite sprite, Color color, float size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(size, size);
            rt.localScale = Vector3.one;
            var img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.type = Image.Type.Simple;
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// A top-centre pivot makes the position set each frame the text's top edge, so each label
        /// hangs below its offset.
        /// </summary>
        private static void SetupText(Text t, Vector2 size)
        {
            var rt = (RectTransform)t.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = size;
        }
    }
}
