/*
 * Tests a guidebook fix that renders a page into its own render texture and reuses that texture.
 * Book builds a Guidebook owned by the given actor, with a camera, a render texture, two page
 * spreads and one page renderer. Shown reads the texture on that renderer's material. The first
 * test opens a single page owned by actor 1 and expects exactly one render into a new texture,
 * which a copy of the page then reuses without rendering. The second test checks that a book owned
 * by actor 2 does not render, and that the Never mode shows Unity's white texture instead.
 */
using System;
using Photon.Pun;
using SomeTweaks.Features;
using UnityEngine;
using Xunit;
using Zorro.Core;

namespace SomeTweaks.Tests
{
    [Collection("Plugin")]
    public class GuidebookFixTests
    {
        private readonly PluginFixture _plugin;
        public GuidebookFixTests(PluginFixture plugin) { _plugin = plugin; }

        private static Guidebook Book(string name, bool single, int owner)
        {
            var go = new GameObject(name);
            go.AddComponent<PhotonView>().OwnerActorNr = owner;
            var book = go.AddComponent<Guidebook>();
            book.isSinglePage = single;
            book.pageFlag = 3;
            book.data = new ItemInstanceData(Guid.NewGuid());
            book.coll = go.AddComponent<BoxCollider>();
            book.bookTransform = go.transform;
            book.renderCamera = new GameObject("Cam").AddComponent<Camera>();
            book.guidebookRenderTexture = new RenderTexture(8, 8, 0);
            book.canvasScaler = new GameObject("Canvas").transform;
            book.canvasScaler.gameObject.SetActive(false);
            book.pageSpreads.Add(new GameObject("Spread0"));
            book.pageSpreads.Add(new GameObject("Spread1"));
            book.currentPageSet = 1;
            var r = new GameObject("Page").AddComponent<MeshRenderer>();
            r.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
            book.pageRenderers = new Renderer[] { r };
            return book;
        }

        private static Texture Shown(Guidebook b) => b.pageRenderers[0].material.GetTexture(Guidebook.BASETEX);

        [Fact]
        public void OwnerOpeningASinglePageRendersOncePerTypeAndCaches()
        {
            EngineLoop.LoadScene("Issue7");
            var achievements = new GameObject("Achievements").AddComponent<AchievementManager>();
            var page = Book("Guidebook_Page_Issue7", true, 1);
            page.ToggleGuidebook_RPC(true);
            Assert.True(page.isOpen);
            Assert.False(page.coll.enabled);
            // Exactly one render happened, and the camera's target was cleared afterwards.
            Assert.Equal(1, page.renderCamera.renderCount);
            Assert.Null(page.renderCamera.targetTexture);
            // The page shows a new, created RenderTexture rather than the book's own
            // guidebookRenderTexture.
            var rt = Assert.IsType<RenderTexture>(Shown(page));
            Assert.NotSame(page.guidebookRenderTexture, rt);
            Assert.True(rt.IsCreated());
            // The canvas stays inactive, and only the spread for currentPageSet 1 is active.
            Assert.False(page.canvasScaler.gameObject.activeSelf);
            Assert.True(page.pageSpreads[1].activeSelf);
            Assert.False(page.pageSpreads[0].activeSelf);
            // The book's page flag 3 is recorded as a seen page.
            Assert.Contains(3, achievements.seenGuidebookPages);

            // A copy whose name has the "(Clone)" suffix gets the same texture without rendering.
            var copy = Book("Guidebook_Page_Issue7(Clone)", true, 1);
            copy.ToggleGuidebook_RPC(true);
            Assert.Equal(0, copy.renderCamera.renderCount);
            Assert.Same(rt, Shown(copy));
        }

        [Fact]
        public void NeverModeAndRemoteBookToggleDoNotRender()
        {
            var mode = _plugin.Entry<GuidebookFix.RenderTiming>("GuidebookFix", "RenderPages");
            EngineLoop.LoadScene("Issue7");
            new GameObject("Achievements").AddComponent<AchievementManager>();
            var book = Book("Guidebook_Issue7", false, 2);
            var page = Book("Guidebook_Page_Issue7b", true, 1);
            try
            {
                // For a book owned by actor 2, opening and flipping still change its state, but
                // nothing is rendered.
                book.ToggleGuidebook_RPC(true);
                book.FlipPage_RPC(0);
                Assert.True(book.isOpen);
                Assert.Equal(0, book.currentPageSet);
                Assert.Equal(0, book.renderCamera.renderCount);
                // Once ownership moves to actor 1, a flip renders exactly once.
                book.GetComponent<PhotonView>().OwnerActorNr = 1;
                book.FlipPage_RPC(1);
                Assert.Equal(1, book.renderCamera.renderCount);

                // In Never mode, opening or flipping renders nothing and shows the white texture;
                // the book's count stays at its earlier 1.
                mode.Value = GuidebookFix.RenderTiming.Never;
                page.ToggleGuidebook_RPC(true);
                Assert.Equal(0, page.renderCamera.renderCount);
                Assert.Same(Texture2D.whiteTexture, Shown(page));
                book.FlipPage_RPC(0);
                Assert.Equal(1, book.renderCamera.renderCount);
                Assert.Same(Texture2D.whiteTexture, Shown(book));
            }
            finally { mode.Value = GuidebookFix.RenderTiming.WhenViewedByMe; }
        }
    }
}
