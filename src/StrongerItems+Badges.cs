using System;
using System.Collections.Generic;
using Characters;
using Characters.Abilities;
using GameResources;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 装备状态徽章：在状态条上以装备自带图标显示当前状态（取不到图标时用自绘的占位图形）。
    /// </summary>
    internal sealed class Badge
    {
        private readonly string _name;
        private readonly BadgeAbility _ability;
        private readonly Func<Sprite> _iconProvider;
        private readonly Glyph _fallbackGlyph;
        private readonly Color _fallbackColor;
        private Sprite _fallback;
        private int _iconMisses;
        private Character _owner;
        private bool _attached;
        private bool _iconResolved;
        private Sprite _brightSprite;
        private Sprite _dimSprite;
        private bool _dimTried;
        private bool _active;

        /// <summary>
        /// Shared by all badges and case-insensitive, this logs each icon source once. Quintessence
        /// keys carry a "quint:" prefix, so an item with the same name still logs separately.
        /// </summary>
        private static readonly HashSet<string> IconLogged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal enum Glyph
        {
            Cross = 0,
            Arrow = 1,
            Flame = 2,
        }

        internal Badge(string name, Func<Sprite> iconProvider, Glyph fallbackGlyph, Color fallbackColor)
        {
            _name = name;
            _iconProvider = iconProvider;
            _fallbackGlyph = fallbackGlyph;
            _fallbackColor = fallbackColor;
            _ability = new BadgeAbility();
            // An infinite duration stops the ability from expiring. fill 0 and stacks 0 mean
            // nothing is shown until Update.
            _ability.duration = float.PositiveInfinity;
            _ability.fill = 0f;
            _ability.stacks = 0;
            // The first lookup happens here. Attach retries it until it succeeds or 30 misses
            // switch to the placeholder.
            TryResolveIcon();
        }

        internal bool attached { get { return _attached; } }
        internal Character owner { get { return _owner; } }
        internal string label { get { return _name; } }

        /// <summary>状态条图标来源：装备的 itemBuffIcon，没有时用缩略图兜底。</summary>
        internal static Sprite ItemIcon(string itemName)
        {
            try
            {
                var res = GearResource.instance;
                if (res == null) return null;
                var s = res.GetItemBuffIcon(itemName);
                string src = "item buff icon";
                if (s == null)
                {
                    s = res.GetGearThumbnail(itemName);
                    src = "gear thumbnail";
                }
                if (s != null && IconLogged.Add(itemName)) Probe.Append("badge icon: '" + itemName + "' -> sprite '" + s.name + "' (" + src + ")");
                return s;
            }
            catch
            {
                return null;
            }
        }

        internal static Sprite QuintessenceIcon(string quintName)
        {
            try
            {
                var res = GearResource.instance;
                if (res != null && !string.IsNullOrEmpty(quintName))
                {
                    var s = res.GetQuintessenceHudIcon(quintName);
                    if (s != null)
                    {
                        if (IconLogged.Add("quint:" + quintName)) Probe.Append("badge icon: quintessence '" + quintName + "' -> sprite '" + s.name + "' (quintessence hud icon)");
                        return s;
                    }
                }
            }
            catch { }
            // Reached when no quintessence icon is found or the lookup throws. It falls back to
            // the item buff icon and then the thumbnail.
            return ItemIcon(quintName);
        }

        private void TryResolveIcon()
        {
            // Once a real icon or the placeholder is set, the provider is never called again.
            if (_iconResolved) return;
            try
            {
                var s = _iconProvider != null ? _iconProvider() : null;
                if (s != null)
                {
                    _ability.sprite = s;
                    _ability.defaultIcon = s;
                    _iconResolved = true;
                    return;
                }
                // 连续 30 次取不到图标就改用自绘的占位图形
                if (++_iconMisses >= 30)
                {
                    _fallback = MakeIcon(_fallbackGlyph, _fallbackColor);
                    _ability.sprite = _fallback;
                    _ability.defaultIcon = _fallback;
                    _iconResolved = true;
                    Probe.Append(string.Format("badge[{0}]: item icon NOT available after {1} tries - using the drawn placeholder glyph", _name, _iconMisses));
                }
            }
            catch { }
        }

        internal void SetActive(bool active)
        {
            try
            {
                if (!active)
                {
                    if (_attached) Detach();
                    _active = false;
                    return;
                }
                // Activating only records the flag; showing the badge is left to Attach and
                // Update.
                _active = true;
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] badge[" + _name + "] SetActive failed: " + ex); }
        }

        /// <summary>生成压暗的图标副本（RGB × 0.35）；纹理不可读时返回 null。</summary>
        private Sprite MakeDimmed(Sprite source)
        {
            try
            {
                var tex = source.texture;
                if (tex == null) return null;
                int w = tex.width, h = tex.height;
                Texture2D copy = null;
                try
                {
                    // GetPixels throws on a non-readable texture. The copy has the same size as
                    // the whole texture, so source.rect addresses the same pixels in it.
                    copy = new Texture2D(w, h, TextureFormat.RGBA32, false);
                    copy.SetPixels(tex.GetPixels());
                }
                catch { copy = null; }
                if (copy == null)
                {
                    Probe.Append(string.Format("badge[{0}]: 图标纹理不可读（{1}x{2}）且本作没有 Graphics.Blit，无法生成压暗副本 -> 失效时仍用原图标", _name, w, h));
                    return null;
                }
                var px = copy.GetPixels();
                // RGB is scaled and alpha kept: (1, 0.5, 0.2, 1) becomes (0.35, 0.175, 0.07, 1).
                for (int i = 0; i < px.Length; i++) px[i] = new Color(px[i].r * 0.35f, px[i].g * 0.35f, px[i].b * 0.35f, px[i].a);
                copy.SetPixels(px);
                copy.Apply();
                // HideAndDontSave keeps the texture and sprite across scene loads and out of saved
                // assets. Nothing here destroys them.
                copy.hideFlags = HideFlags.HideAndDontSave;
                // The pivot goes from pixels to a 0..1 fraction: pivot (16, 8) in a 32×32 rect
                // becomes (0.5, 0.25).
                var s = Sprite.Create(copy, source.rect, new Vector2(source.pivot.x / source.rect.width, source.pivot.y / source.rect.height), source.pixelsPerUnit);
                s.hideFlags = HideFlags.HideAndDontSave;
                return s;
            }
            catch
            {
                return null;
            }
        }

        internal void Attach(Character owner)
        {
            try
            {
                if (owner != null)
                {
                    // 目标变更时先从旧目标的状态条上摘掉
                    if (_attached && _owner != null && _owner != owner) Detach();
                    _owner = owner;
                }
                TryResolveIcon();
                // If the game removed the ability on its own, the flag is cleared so it gets added
                // again below.
                if (_attached && owner != null && owner.ability != null)
                {
                    bool present = false;
                    try { present = owner.ability.Contains(_ability); } catch { }
                    if (!present) _attached = false;
                }
                if (_attached || owner == null || owner.ability == null) return;
                // Stored fill is 1 - progress, so this is zero progress and no stacks. An empty
                // badge is never shown.
                if (_ability.stacks <= 0 && _ability.fill >= 1f) return;
                owner.ability.Add(_ability);
                _owner = owner;
                _attached = true;
                Probe.Append("badge[" + _name + "]: shown in the buff bar (icon=" + (_ability.sprite != null ? _ability.sprite.name : "pending") + ")");
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] badge[" + _name + "] attach failed: " + ex); }
        }

        internal void Detach()
        {
            try
            {
                if (!_attached) return;
                // The flag is cleared even when the owner or its ability list is already gone.
                if (_owner != null && _owner.ability != null) _owner.ability.Remove(_ability);
                _attached = false;
                Probe.Append("badge[" + _name + "]: removed from the buff bar");
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] badge[" + _name + "] detach failed: " + ex); }
        }

        internal void Release()
        {
            Detach();
            // With no owner, later Update calls cannot reattach the badge.
            _owner = null;
            _active = false;
        }

        /// <summary>fill 为 0..1 的进度（图标上显示 1 - fill 的遮罩），没有层数且进度为 0 时从状态条摘掉。</summary>
        internal void Update(float fill, int stacks)
        {
            // Progress is clamped to 0..1. Update(0.25, 2) shows a 0.75 mask with 2 stacks, and
            // Update(0, 0) removes the badge.
            float f = fill < 0f ? 0f : fill > 1f ? 1f : fill;
            _ability.fill = 1f - f;
            _ability.stacks = stacks > 0 ? stacks : 0;
            if (_ability.stacks <= 0 && f <= 0f)
            {
                if (_attached) Detach();
                return;
            }
            if (!_attached && _owner != null) Attach(_owner);
        }

        private static Sprite MakeIcon(Glyph glyph, Color color)
        {
            // The pixel at (x, y) is index y*32+x. Unity texture rows start at the bottom, so
            // positive dy points up.
            var px = new Color[32 * 32];
            var outline = new Color(0.08f, 0.06f, 0.1f, 1f);
            var fillColor = color;
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // grow 3 gives a 3-pixel dark outline around the filled glyph; everything else
                    // is transparent.
                    bool outer = InGlyph(glyph, x, y, 32, 3);
                    bool inner = InGlyph(glyph, x, y, 32, 0);
                    px[y * 32 + x] = inner ? fillColor : outer ? outline : new Color(0f, 0f, 0f, 0f);
                }
            }
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels(px);
            tex.Apply();
            tex.hideFlags = HideFlags.HideAndDontSave;
            var s = Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 32f);
            s.hideFlags = HideFlags.HideAndDontSave;
            return s;
        }

        private static bool InGlyph(Glyph glyph, int x, int y, int size, int grow)
        {
            // The centre is 15.5, so glyphs sit symmetrically on the even 32-pixel grid.
            float cx = (size - 1) * 0.5f;
            float cy = (size - 1) * 0.5f;
            float dx = x - cx;
            float dy = y - cy;
            switch (glyph)
            {
                case Glyph.Cross:
                    // A vertical bar, 5 px wide with a half-height of 11, is crossed by a bar
                    // shifted 2 px up with a half-width of 8.
                    return Mathf.Abs(dx) <= 2 + grow && Mathf.Abs(dy) <= 11 + grow || Mathf.Abs(dy - 2f) <= 2 + grow && Mathf.Abs(dx) <= 8 + grow;
                case Glyph.Arrow:
                    {
                        if (Mathf.Abs(dx) <= 2 + grow && dy <= 3 + grow && dy >= -11 - grow) return true;
                        float top = 13 + grow;
                        float bottom = 2 - grow;
                        if (dy <= top && dy >= bottom)
                        {
                            // The head narrows by 0.62 per pixel upward: the half-width is 6.82 at
                            // dy 2 and 0 at dy 13.
                            float half = (top - dy) * 0.62f + grow;
                            return Mathf.Abs(dx) <= half;
                        }
                        return false;
                    }
                case Glyph.Flame:
                    // A triangle narrowing by 0.8 per pixel above dy 2 sits on a disc of radius 8
                    // centred at dy -3.
                    if (dy >= 2 + grow && Mathf.Abs(dx) <= 12 + grow - (dy - 2f) * 0.8f) return true;
                    if (dy < 2 + grow && dx * dx + (dy + 3f) * (dy + 3f) <= (8 + grow) * (8 + grow)) return true;
                    return false;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Instance properties read the ability's fields on every access, so Update changes the sprite,
    /// fill and stacks without re-adding the ability.
    /// </summary>
    internal sealed class BadgeAbility : Ability
    {
        internal Sprite sprite;
        internal float fill;
        internal int stacks;

        public override IAbilityInstance CreateInstance(Character owner)
        {
            return new BadgeInstance(owner, this);
        }

        private sealed class BadgeInstance : AbilityInstance<BadgeAbility>
        {
            internal BadgeInstance(Character owner, BadgeAbility ability) : base(owner, ability) { }

            public override Sprite icon { get { return ability.sprite; } }
            public override float iconFillAmount { get { return ability.fill; } }
            public override int iconStacks { get { return ability.stacks; } }

            /// <summary>
            /// Attach and detach have no effect; the badge only displays state.
            /// </summary>
            public override void OnAttach() { }
            public override void OnDetach() { }
        }
    }
}
