using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace OdinsEye
{
    /// <summary>Reads sprites from the game's own loaded assets and copies a sprite's region out of
    /// its atlas into a texture of its own, so it can be drawn on its own. A sprite whose mesh
    /// does not cover its whole rectangle is not copied.</summary>
    internal static class GameArt
    {
        /// <summary>
        /// This is built once, on the first Find, and never rebuilt. Sprites loaded later are not
        /// found, and when names repeat, the first one seen wins.
        /// </summary>
        static Dictionary<string, Sprite> _sprites;

        internal static Sprite Find(string name)
        {
            if (_sprites == null)
            {
                _sprites = new Dictionary<string, Sprite>();
                foreach (var sprite in Resources.FindObjectsOfTypeAll<Sprite>())
                    if (sprite != null && !_sprites.ContainsKey(sprite.name))
                        _sprites[sprite.name] = sprite;
            }
            // The null check catches a sprite that has since been destroyed, which Unity compares
            // equal to null.
            return _sprites.TryGetValue(name, out var found) && found != null ? found : null;
        }

        static readonly Dictionary<Sprite, Rect> UvCache = new Dictionary<Sprite, Rect>();

        /// <summary>A sprite's region on its texture, 0 to 1, measured from the mesh's UVs.
        /// The answer is remembered rather than figured out again.</summary>
        internal static bool UvRect(Sprite sprite, out Rect uv)
        {
            uv = default;
            if (sprite == null) return false;
            // Failures are cached as a zero-width rect, so a cached failure still returns false.
            if (UvCache.TryGetValue(sprite, out uv)) return uv.width > 0f;

            bool ok = ComputeUvRect(sprite, out uv);

            // Never remember more than a few hundred.
            if (UvCache.Count > 512) UvCache.Clear();
            UvCache[sprite] = ok ? uv : default;
            return ok;
        }

        static bool ComputeUvRect(Sprite sprite, out Rect uv)
        {
            uv = default;
            if (sprite == null || sprite.texture == null) return false;
            // A rotated packed sprite is refused, because the bounding box of its UVs would not
            // line up with the picture.
            if (sprite.packed && sprite.packingRotation != SpritePackingRotation.None) return false;
            var coords = sprite.uv;
            if (coords == null || coords.Length == 0) return false;
            var lo = coords[0];
            var hi = coords[0];
            foreach (var c in coords)
            {
                lo = Vector2.Min(lo, c);
                hi = Vector2.Max(hi, c);
            }
            uv = Rect.MinMaxRect(lo.x, lo.y, hi.x, hi.y);
            return uv.width > 0f && uv.height > 0f;
        }

        /// <summary>Whether a sprite's mesh spans its whole rectangle.</summary>
        static bool CoversRect(Sprite sprite)
        {
            var v = sprite.vertices;
            if (v == null || v.Length == 0) return false;
            var lo = v[0];
            var hi = v[0];
            foreach (var p in v) { lo = Vector2.Min(lo, p); hi = Vector2.Max(hi, p); }
            // Vertices are in world units, so multiplying by pixels per unit gives pixels: 0.64
            // units at 100 per unit is 64 px. A mesh trimmed around transparent edges comes out
            // smaller than the rect and fails. The 1.5 px slack absorbs rounding.
            var span = (hi - lo) * sprite.pixelsPerUnit;
            return Mathf.Abs(span.x - sprite.rect.width) <= 1.5f && Mathf.Abs(span.y - sprite.rect.height) <= 1.5f;
        }

        /// <summary>A copy of a game sprite as a texture of its own, with the sprite's nine-slice border.</summary>
        internal static Texture2D Copy(string name, out RectOffset border)
        {
            border = null;
            var sprite = Find(name);
            if (sprite == null || !UvRect(sprite, out var uv) || !CoversRect(sprite)) return null;

            int w = Mathf.RoundToInt(sprite.rect.width);
            int h = Mathf.RoundToInt(sprite.rect.height);
            // The active render texture is restored in finally, even when the copy fails.
            var previous = RenderTexture.active;
            var target = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            try
            {
                // Scale and offset pick the sprite's region out of the atlas.
                Graphics.Blit(sprite.texture, target,
                    new Vector2(uv.width, uv.height), new Vector2(uv.x, uv.y));

                // ReadPixels reads from the active render texture, so the target must be made
                // active first.
                RenderTexture.active = target;
                var texture = new Texture2D(w, h, TextureFormat.RGBA32, false, false)
                {
                    name = "OdinsEye_" + name,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave, // a UI texture, not an asset of ours
                };
                texture.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                texture.Apply();

                // Sprite.border is left, bottom, right, top; RectOffset takes left, right, top, bottom.
                var b = sprite.border;
                border = new RectOffset(Mathf.RoundToInt(b.x), Mathf.RoundToInt(b.z), Mathf.RoundToInt(b.w), Mathf.RoundToInt(b.y));
                return texture;
            }
            catch (Exception ex)
            {
                // Any failure gives null; the caller has to cope with no texture.
                Debug.LogWarning("[Odin's Eye] Couldn't copy UI sprite " + name + ": " + ex.Message);
                return null;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }
        }

        /// <summary>Draws top over bottom by its alpha; both must be the same size.</summary>
        internal static Texture2D Composite(Texture2D bottom, Texture2D top)
        {
            // Textures of different sizes, or a missing one, give null rather than a partial
            // blend.
            if (bottom == null || top == null || bottom.width != top.width || bottom.height != top.height) return null;
            var under = bottom.GetPixels();
            var over = top.GetPixels();
            for (int i = 0; i < under.Length; i++)
            {
                // Colour is blended by the top's alpha, and alpha is the larger of the two. Opaque
                // red under blue at alpha 0.25 gives (0.75, 0, 0.25, 1).
                float a = over[i].a;
                under[i] = new Color(Mathf.Lerp(under[i].r, over[i].r, a), Mathf.Lerp(under[i].g, over[i].g, a),
                                     Mathf.Lerp(under[i].b, over[i].b, a), Mathf.Max(under[i].a, a));
            }
            var result = new Texture2D(bottom.width, bottom.height, TextureFormat.RGBA32, false, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            result.SetPixels(under);
            result.Apply();
            return result;
        }
    }
}
