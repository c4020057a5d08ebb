/*
 * Cuts the cost of drawing guidebook pages and the multi-page guidebook, following the RenderPages
 * mode, which is read live on every call. Single pages are drawn once per prefab type into a
 * cached RenderTexture that is shared by every page of that type. s_viewedPages records the item
 * guids of pages opened locally, so WhenViewedByMe can reapply the cache when instance data
 * arrives. For the guidebook, the Toggle and Flip prefixes set s_skipRender so that
 * UpdatePageDisplay is skipped, and a finalizer clears the flag. Patches are installed only if
 * Enabled is on at startup.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using DG.Tweening;
using HarmonyLib;
using Photon.Pun;
using Zorro.Core;
using UnityEngine;

namespace SomeTweaks.Features;

internal static class GuidebookFix
{
    /// <summary>ページとガイドブックの中身をいつ描くか</summary>
    public enum RenderTiming
    {
        /// <summary>バニラ通りページの中身を描く(ページの種類ごとに 1 回描いて使い回す)</summary>
        Always,
        /// <summary>自分が見たページと、自分が開く/めくるガイドブックだけ描く</summary>
        WhenViewedByMe,
        /// <summary>何も描かない(白紙のまま)</summary>
        Never,
    }

    private const string Section = "GuidebookFix";

    private static ConfigEntry<bool> s_enabled;
    private static ConfigEntry<RenderTiming> s_mode;
    // ToggleGuidebook_RPC / FlipPage_RPC の間だけ立て、UpdatePageDisplay を省略するかどうかを表す
    private static bool s_skipRender;

    /// <summary>
    /// Read on every use, so a mode change affects later opens, flips and data updates without
    /// patching again.
    /// </summary>
    private static RenderTiming Mode => s_mode.Value;

    // ページの種類(プレハブ名)ごとの描画結果
    private static readonly Dictionary<string, RenderTexture> s_pageCache = new();

    // 自分が開いたページ(アイテムの guid)
    private static readonly HashSet<Guid> s_viewedPages = new();

    public static void Init(ConfigFile config, Harmony harmony)
    {
        // Both settings are bound before the Enabled check, so they exist in the config file even
        // when the feature is off.
        s_enabled = config.Bind(Section, "Enabled", true, "Makes rendering of the guidebook and pages lighter (when to render is set by RenderPages). Turning this on or off takes effect after restarting the game.");
        s_mode = config.Bind(Section, "RenderPages", RenderTiming.WhenViewedByMe, "When to render the contents of pages and the guidebook.\nAlways: pages always show their contents like vanilla (each page type is rendered only once and the result is reused). The guidebook is not rendered when others open or flip it.\nWhenViewedByMe: pages are rendered only when you look at them closely (a page you have looked at stays rendered even after it is dropped). The guidebook is rendered only when you open or flip it.\nNever: nothing is rendered (pages and the guidebook stay blank).\nCan be changed while the game is running (applies to what happens after the change).");

        if (!s_enabled.Value) return;         // 無効のときはパッチしない

        var t = typeof(Guidebook);
        harmony.Patch(AccessTools.Method(t, "OpenSinglePage"), prefix: new HarmonyMethod(typeof(GuidebookFix), nameof(OpenSinglePagePrefix)));
        harmony.Patch(AccessTools.Method(t, "OnDisable"), prefix: new HarmonyMethod(typeof(GuidebookFix), nameof(OnDisablePrefix)));
        // The finalizer clears s_skipRender even if the original RPC throws, so a failed RPC
        // cannot leave later UpdatePageDisplay calls skipped.
        harmony.Patch(AccessTools.Method(t, "ToggleGuidebook_RPC"), prefix: new HarmonyMethod(typeof(GuidebookFix), nameof(TogglePrefix)), postfix: new HarmonyMethod(typeof(GuidebookFix), nameof(BookPostfix)), finalizer: new HarmonyMethod(typeof(GuidebookFix), nameof(ResetSkip)));
        harmony.Patch(AccessTools.Method(t, "FlipPage_RPC"), prefix: new HarmonyMethod(typeof(GuidebookFix), nameof(FlipPrefix)), postfix: new HarmonyMethod(typeof(GuidebookFix), nameof(BookPostfix)), finalizer: new HarmonyMethod(typeof(GuidebookFix), nameof(ResetSkip)));
        harmony.Patch(AccessTools.Method(typeof(Item), nameof(Item.SetItemInstanceDataRPC)), postfix: new HarmonyMethod(typeof(GuidebookFix), nameof(InstanceDataPostfix)));
        harmony.Patch(AccessTools.Method(t, "UpdatePageDisplay"), prefix: new HarmonyMethod(typeof(GuidebookFix), nameof(UpdatePageDisplayPrefix)));
    }

    /// <summary>自分の photonView の本か</summary>
    private static bool IsLocalReader(Guidebook book) => book.photonView != null && book.photonView.IsMine;

    /// <summary>
    /// OpenSinglePage をモードごとの描き方に差し替える。Always は種類ごとの描画結果を貼る
    /// ・WhenViewedByMe は自分が見たページなら描画結果を貼る ・Never は白紙。
    /// </summary>
    private static bool OpenSinglePagePrefix(Guidebook __instance)
    {
        // Returning false replaces the original completely. Here only Always may draw a page,
        // while WhenViewedByMe only reuses an existing cache for pages seen locally.
        switch (Mode)
        {
            case RenderTiming.Always:
                // GetOrRenderPage can return null, and ApplyTexture ignores null, leaving the
                // page's material as it was.
                ApplyTexture(__instance, GetOrRenderPage(__instance));
                break;
            case RenderTiming.WhenViewedByMe:
                ApplyViewedCache(__instance);
                break;
            case RenderTiming.Never:
                ApplyTexture(__instance, Texture2D.whiteTexture);
                break;
        }
        return false;
    }

    // One 1x1 target shared by every disabled page, so repeated disables allocate nothing more.
    private static RenderTexture s_disabledTarget;

    // ページが無効になるとき、描画カメラの出力先を小さな RT に差し替える
    private static void OnDisablePrefix(Guidebook __instance)
    {
        if (__instance.isSinglePage && __instance.renderCamera != null)
        {
            // Created on first use and then shared, so every disabled page's camera targets the
            // same 1x1 texture instead of its full-size one.
            if (s_disabledTarget == null) s_disabledTarget = new RenderTexture(1, 1, 0);
            __instance.renderCamera.targetTexture = s_disabledTarget;
        }
    }

    /// <summary>ToggleGuidebook_RPC — ページは開閉をここで直接扱い、ガイドブックは UpdatePageDisplay を省略するかだけ決める。</summary>
    private static bool TogglePrefix(Guidebook __instance, bool open)
    {
        // For the guidebook, the original toggle still runs; only the skip flag is decided here.
        // For single pages, the original is replaced entirely.
        bool local = IsLocalReader(__instance);
        if (!__instance.isSinglePage)
        {
            // ガイドブックは Never のときと、他人が開閉したときは描かない
            s_skipRender = Mode == RenderTiming.Never || !local;
            return true;
        }

        // バニラと同じ isOpen・コライダー制御
        __instance.isOpen = open;
        __instance.coll.enabled = !open;

        if (open)
        {
            // Only opening by the local owner marks a page as viewed, so pages opened by others
            // stay unmarked under WhenViewedByMe.
            if (local && __instance.data != null) s_viewedPages.Add(__instance.data.guid);
            switch (Mode)
            {
                case RenderTiming.Always:
                    ApplyTexture(__instance, GetOrRenderPage(__instance));
                    break;
                case RenderTiming.WhenViewedByMe:
                    // Under WhenViewedByMe, someone else opening a page leaves its texture
                    // untouched.
                    if (local) ApplyTexture(__instance, GetOrRenderPage(__instance));
                    break;
                case RenderTiming.Never:
                    ApplyTexture(__instance, Texture2D.whiteTexture);
                    break;
            }
            // 実績トリガー(ローカルのみ)
            if (local) Singleton<AchievementManager>.Instance.TriggerSeenGuidebookPage(__instance.pageFlag);
        }
        else
        {
            // バニラの閉じるアニメーション
            __instance.bookTransform.DOLocalMove(Vector3.zero, 0.25f);
            __instance.bookTransform.DOLocalRotate(Vector3.zero, 0.25f, RotateMode.Fast);
        }
        return false;
    }

    /// <summary>
    /// インスタンスデータを受け取ったとき、モードに合わせてページの見た目を決める
    /// </summary>
    private static void InstanceDataPostfix(Item __instance)
    {
        // Under Always this only reuses an existing cache; the first draw happens when a page is
        // opened.
        if (__instance is not Guidebook book || !book.isSinglePage) return;   // ガイドブックは対象外
        switch (Mode)
        {
            case RenderTiming.Always:
                if (TryGetCache(book, out var cached)) ApplyTexture(book, cached);
                break;
            case RenderTiming.WhenViewedByMe:
                ApplyViewedCache(book);
                break;
            case RenderTiming.Never:
                ApplyTexture(book, Texture2D.whiteTexture);   // 何も描画しない(白紙)
                break;
        }
    }

    /// <summary>自分が見たページなら、その種類の描画結果を貼る</summary>
    private static void ApplyViewedCache(Guidebook book)
    {
        // Needs both a viewed guid and a live cache entry for the page type. Either one missing
        // leaves the page as it is.
        if (book.data != null && s_viewedPages.Contains(book.data.guid) && TryGetCache(book, out var cached))
            ApplyTexture(book, cached);
    }

    /// <summary>そのページの種類の描画結果が残っていれば取り出す</summary>
    private static bool TryGetCache(Guidebook book, out RenderTexture tex)
    {
        // An entry that was destroyed, or whose GPU texture is not created, counts as missing.
        return s_pageCache.TryGetValue(StripClone(book.gameObject.name), out tex) && tex != null && tex.IsCreated();
    }

    /// <summary>
    /// ページの種類ごとに 1 回だけ描いて使い回す.
    /// 描画先の大きさが変わったら描き直す. 描けなかったときは null.
    /// </summary>
    private static RenderTexture GetOrRenderPage(Guidebook book)
    {
        // A cache hit needs a live texture of exactly the book's target size. For example, a
        // cached 512x512 texture is redrawn if the book's target is 1024x1024.
        string key = StripClone(book.gameObject.name);
        var target = book.guidebookRenderTexture;
        if (s_pageCache.TryGetValue(key, out var cached) && cached != null && cached.IsCreated()
            && target != null && cached.width == target.width && cached.height == target.height)
            return cached;
        // A failed entry is destroyed here. If the dictionary still holds it, it reads as null
        // afterwards, so TryGetCache treats it as missing.
        if (cached != null) UnityEngine.Object.Destroy(cached);
        if (target == null || book.renderCamera == null) return null;

        // Copies the size and format settings of the book's own render texture.
        var rt = new RenderTexture(target);
        rt.Create();
        // 描画中だけキャンバスと今の見開きをアクティブにする
        bool alreadyActive = book.canvasScaler != null && book.canvasScaler.gameObject.activeSelf;
        if (book.canvasScaler != null) book.canvasScaler.gameObject.SetActive(true);
        // Leaves only the spread at currentPageSet active, so the cache shows that spread.
        for (int i = 0; i < book.pageSpreads.Count; i++)
            book.pageSpreads[i].gameObject.SetActive(i == book.currentPageSet);
        book.renderCamera.targetTexture = rt;
        book.renderCamera.Render();
        book.renderCamera.targetTexture = null;
        if (book.canvasScaler != null && !alreadyActive) book.canvasScaler.gameObject.SetActive(false);

        // Stored under the type key, so every page of this prefab shows whatever this instance
        // drew.
        s_pageCache[key] = rt;
        return rt;
    }

    /// <summary>プレハブ名("Guidebook_x(Clone)")から Clone を外す</summary>
    private static string StripClone(string name)
    {
        // "Guidebook_x (Clone)" becomes "Guidebook_x", with the space before the suffix trimmed. A
        // name without the suffix is returned unchanged.
        return name.EndsWith("(Clone)") ? name.Substring(0, name.Length - "(Clone)".Length).TrimEnd() : name;
    }

    // RPC が終わったら(例外のときも)スキップを解除する
    private static void ResetSkip() => s_skipRender = false;

    /// <summary>スキップ中は UpdatePageDisplay を省略する</summary>
    private static bool UpdatePageDisplayPrefix() => !s_skipRender;

    /// <summary>ガイドブックを他人がめくったときと Never のときは描かない</summary>
    private static void FlipPrefix(Guidebook __instance)
    {
        // Single pages never set the flag. A guidebook skips only in Never mode or when someone
        // else flips it.
        s_skipRender = !__instance.isSinglePage
            && (Mode == RenderTiming.Never || !IsLocalReader(__instance));
    }

    // Never のときはガイドブックを白紙にする
    private static void BookPostfix(Guidebook __instance)
    {
        // Runs after the original toggle or flip, so in Never mode the guidebook is blanked again
        // over whatever the original applied.
        if (!__instance.isSinglePage && Mode == RenderTiming.Never)
            ApplyTexture(__instance, Texture2D.whiteTexture);
    }

    /// <summary>本のレンダラにテクスチャを貼る</summary>
    private static void ApplyTexture(Guidebook book, Texture tex)
    {
        // Null textures are ignored. Reading material gives each renderer its own material
        // instance before the texture is set.
        if (tex == null || book.pageRenderers == null) return;
        foreach (var r in book.pageRenderers)
            if (r != null) r.material.SetTexture(Guidebook.BASETEX, tex);
    }
}
