/*
 * Builds and caches white textures whose alpha alone carries the shape: a radial glow, a ring, a
 * dot, two spiral vortices and a tiling beam. Each accessor builds its texture on the first call
 * and returns the same object after that. Build maps every pixel to coordinates from -1 to 1
 * around the centre and asks a shape function for the alpha, clamped to 0..1. Every texture and
 * sprite is flagged HideAndDontSave, so Unity does not unload it as an unused asset.
 */
using System;
using UnityEngine;

namespace StationTeleport
{
    // 站点粒子的贴图：先把这些贴图画进纹理，再做成粒子精灵。
    internal static class PortalArt
    {
        private static Sprite _glow, _ring, _vortexA, _vortexB, _dot;
        private static Texture2D _beam;

        internal static Sprite GlowSprite()
        {
            // At the centre t=1 gives 0.92+0.35=1.27, which Build clamps to 1. At r=0.5 the alpha
            // is about 0.19, so the second term only sharpens the core.
            if (_glow == null) _glow = Build(128, (x, y) =>
            {
                float r = Mathf.Sqrt(x * x + y * y);
                if (r >= 1f) return 0f;
                float t = 1f - r;
                return Mathf.Pow(t, 2.3f) * 0.92f + Mathf.Pow(t, 9f) * 0.35f;
            });
            return _glow;
        }

        internal static Sprite RingSprite()
        {
            if (_ring == null) _ring = Build(256, (x, y) =>
            {
                float r = Mathf.Sqrt(x * x + y * y);
                if (r < 0.8f || r >= 1f) return 0f;
                // Alpha is nonzero only for r between 0.8 and 1. The sine peaks at 1 when r=0.9
                // and falls to 0 at both edges.
                return Mathf.Pow(Mathf.Sin((r - 0.8f) / 0.2f * Mathf.PI), 1.3f);
            });
            return _ring;
        }

        internal static Sprite VortexA()
        {
            // Three arms twisting 1.35 turns from centre to edge; VortexB uses two arms and a
            // negative twist, so the two spirals wind in opposite directions.
            if (_vortexA == null) _vortexA = BuildVortex(256, 3, 1.35f, 3.4f);
            return _vortexA;
        }

        internal static Sprite VortexB()
        {
            if (_vortexB == null) _vortexB = BuildVortex(256, 2, -0.85f, 2.2f);
            return _vortexB;
        }

        internal static Sprite DotSprite()
        {
            if (_dot == null) _dot = Build(32, (x, y) =>
            {
                float r = Mathf.Sqrt(x * x + y * y);
                if (r >= 1f) return 0f;
                return Mathf.Pow(1f - r, 3f);
            });
            return _dot;
        }

        // 光柱贴图：横向 = 高斯亮边柱体，纵向 = 正弦条纹。
        // 所有柱子共用这一张贴图。
        internal static Texture2D BeamTexture()
        {
            if (_beam != null) return _beam;
            const int w = 128, h = 32;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // Repeat wrap lets UVs outside 0..1 tile the streak pattern along the beam.
            tex.wrapMode = TextureWrapMode.Repeat; tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.HideAndDontSave; tex.name = "station-portal-beam";
            Color[] px = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                // Rows span the beam's width. At the edges u=±1 gives body=e^-4.6≈0.01, so the
                // sides fade to almost nothing.
                float u = y / (float)(h - 1) * 2f - 1f;                       // -1..1 横向位置
                float body = Mathf.Exp(-u * u * 4.6f);                        // 柱体亮度
                for (int x = 0; x < w; x++)
                {
                    float v = x / (float)w;                                   // 竖直坐标 0..1（0=底端地表）
                    // Over v from 0 to 1 the sine runs two full periods. Because x/w never reaches
                    // 1, the pattern wraps without a seam, and the alpha multiplier stays between
                    // 0.55 and 1.
                    float streak = 0.55f + 0.45f * Mathf.Pow(0.5f + 0.5f * Mathf.Sin(v * Mathf.PI * 4f), 2.2f);
                    px[y * w + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(body * streak));
                }
            }
            tex.SetPixels(px); tex.Apply(false, false);
            _beam = tex; return _beam;
        }

        // 螺旋纹：极角做 n 条旋臂，极径上缠绕 twistRevs 整圈 → 螺旋线。
        private static Sprite BuildVortex(int size, int arms, float twistRevs, float sharp)
        {
            return Build(size, (x, y) =>
            {
                float r = Mathf.Sqrt(x * x + y * y);
                // Alpha is zero inside radius 0.04 and outside 1. Within that range the
                // smoothsteps fade the spiral in from 0.04 to 0.30 and out from 0.78 to 1.
                if (r < 0.04f || r > 1f) return 0f;
                float a = Mathf.Atan2(y, x);
                // A point at fixed phase moves in angle by twistRevs*2π/arms as r goes from 0 to
                // 1, which turns the arms into spirals.
                float spiral = arms * a + twistRevs * Mathf.PI * 2f * r;
                float bands = Mathf.Pow(0.5f + 0.5f * Mathf.Cos(spiral), sharp);
                float inner = Smooth(0.04f, 0.30f, r);
                float outer = 1f - Smooth(0.78f, 1.00f, r);
                float mask = inner * outer;
                return Mathf.Clamp01(bands * mask);
            });
        }

        private static float Smooth(float edge0, float edge1, float x)
        {
            float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3f - 2f * t);
        }

        private static Sprite Build(int size, Func<float, float, float> alphaAt)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.HideAndDontSave; tex.name = "station-portal-art";
            Color[] pixels = new Color[size * size];
            // Using (size-1)/2 puts the first and last pixels exactly at -1 and +1. For size 128,
            // half is 63.5, so pixel 0 maps to -1 and pixel 127 to 1.
            float half = (size - 1) * 0.5f;
            for (int py = 0; py < size; py++)
            {
                float ny = (py - half) / half;
                for (int px = 0; px < size; px++)
                {
                    float nx = (px - half) / half;
                    float a = Mathf.Clamp01(alphaAt(nx, ny));
                    pixels[py * size + px] = new Color(1f, 1f, 1f, a);
                }
            }
            tex.SetPixels(pixels); tex.Apply(false, false);
            // The pivot is at the centre, at 100 pixels per unit, with a full-rect mesh and a
            // one-pixel border on each side.
            Sprite s = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(1, 1, 1, 1));
            s.hideFlags = HideFlags.HideAndDontSave; s.name = "station-portal-art";
            return s;
        }
    }
}
