/*
 * Checks that the pause-menu scroll feature puts a too-tall main-page button column inside a
 * scrollable viewport, leaves a short one wrapped but idle, and leaves menus alone when the
 * buttons are spread out or the feature is off. Menu builds a Canvas / Page / Holder / Buttons
 * hierarchy in a fresh scene, assigns six buttons to the page's fields and then activates the
 * page. It then steps the engine loop so the plugin can react before the assertions read the
 * hierarchy, the ScrollRect and the fixture's log.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace SomeTweaks.Tests
{
    [Collection("Plugin")]
    public class PauseMenuScrollTests
    {
        private readonly PluginFixture _plugin;
        public PauseMenuScrollTests(PluginFixture plugin) { _plugin = plugin; }

        /// <summary>
        /// Creates a GameObject whose first component is a RectTransform, plus any extra
        /// components, and parents it without keeping world position so its local layout values
        /// apply.
        /// </summary>
        private static RectTransform Rect(string name, Transform parent, params System.Type[] more)
        {
            var rt = (RectTransform)new GameObject(name, more.Prepend(typeof(RectTransform)).ToArray()).transform;
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>Canvas / Page / Holder / Buttons (vertical layout) with six buttons, the first onContainer of them in the column.</summary>
        private static PauseMenuMainPage Menu(float buttonHeight, int onContainer = 6)
        {
            EngineLoop.LoadScene("Test");
            new GameObject("EventSystem").AddComponent<EventSystem>();
            var canvas = Rect("Canvas", null, typeof(Canvas));
            var pageRt = Rect("Page", canvas);
            // The page stays inactive until all six button fields are set, so anything that runs
            // when it activates already sees the full menu.
            pageRt.gameObject.SetActive(false);
            var holder = Rect("Holder", pageRt);
            var column = Rect("Buttons", holder, typeof(VerticalLayoutGroup));
            // The column's height is exactly six buttons tall: with 170 px buttons it is 1020 px,
            // the span reported in the wrap log line.
            column.sizeDelta = new Vector2(400f, 6 * buttonHeight);
            var b = new Button[6];
            for (int i = 0; i < 6; i++)
            {
                // Buttons at index onContainer and above go under Holder instead of the column,
                // giving a menu where only some known buttons sit in the container.
                var rt = Rect("Button" + i, i < onContainer ? column : holder, typeof(Image), typeof(Button));
                rt.sizeDelta = new Vector2(300f, buttonHeight);
                b[i] = rt.GetComponent<Button>();
            }
            var page = pageRt.gameObject.AddComponent<PauseMenuMainPage>();
            (page.resumeButton, page.m_settingsButton, page.m_quitButton, page.m_accoladesButton, page.m_controllsButton, page.m_inviteButton)
                = (b[0], b[1], b[2], b[3], b[4], b[5]);
            pageRt.gameObject.SetActive(true);
            // Five frames give the plugin time to react to the page becoming active.
            EngineLoop.Step(5);
            return page;
        }

        /// <summary>
        /// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so this returns
        /// the world bottom and top y of the rect.
        /// </summary>
        private static float[] Corners(Component c)
        {
            var v = new Vector3[4];
            ((RectTransform)c.transform).GetWorldCorners(v);
            return new[] { v[0].y, v[1].y };
        }

        [Fact]
        public void TallColumnIsWrappedScrollsFromTheTopAndFollowsSelection()
        {
            // 170 px buttons give a 1020 px column, taller than the 864 px viewport, so scrolling
            // is needed.
            var page = Menu(170f);
            var holder = page.transform.GetChild(0);
            var viewport = (RectTransform)holder.GetChild(0);
            Assert.Equal("__PSS_Viewport", viewport.name);
            var sr = viewport.GetComponent<ScrollRect>();
            Assert.Equal("__PSS_Content", sr.content.name);
            // The content must become the column's parent, making it the grandparent of each
            // button.
            Assert.Same(sr.content, page.resumeButton.transform.parent.parent);
            Assert.True(sr.enabled && viewport.GetComponent<RectMask2D>().enabled && sr.verticalScrollbar.gameObject.activeSelf);
            // A vertical normalized position of 1 means the view starts scrolled to the top.
            Assert.Equal(1f, sr.verticalNormalizedPosition, 3);
            Assert.Equal(864f, viewport.rect.height, 1);
            // At the top, the first button's upper edge lines up with the viewport's upper edge.
            Assert.Equal(Corners(viewport)[1], Corners(page.resumeButton)[1], 1);
            Assert.Contains("[PauseMenuScroll] wrapped 'Buttons' under 'Holder' (6 vanilla buttons; span 400x1020 world; buttons moved 0.0px).", _plugin.Log);

            // Selecting the last button should scroll to the bottom and keep its lower edge inside
            // the viewport, within half a unit.
            EventSystem.current.SetSelectedGameObject(page.m_inviteButton.gameObject);
            EngineLoop.Step();
            Assert.True(sr.verticalNormalizedPosition < 0.01f);
            Assert.True(Corners(page.m_inviteButton)[0] >= Corners(viewport)[0] - 0.5f);
        }

        [Fact]
        public void ShortColumnIsWrappedWithoutScrollingAndOddOrOffMenusAreLeftAlone()
        {
            // 50 px buttons give a 300 px column that fits, so the wrapper exists but the
            // scrolling, the mask and the scrollbar all stay off.
            var page = Menu(50f);
            var viewport = page.transform.GetChild(0).GetChild(0);
            var sr = viewport.GetComponent<ScrollRect>();
            Assert.NotNull(sr);
            Assert.False(sr.enabled || viewport.GetComponent<RectMask2D>().enabled || sr.verticalScrollbar.gameObject.activeSelf);

            // With only two buttons in the column the menu is not wrapped, no ScrollRect exists
            // anywhere, and the reason is logged.
            page = Menu(170f, onContainer: 2);
            Assert.Equal("Holder", page.resumeButton.transform.parent.parent.name);
            Assert.Null(Object.FindAnyObjectByType<ScrollRect>());
            Assert.Contains(_plugin.Log, l => l.Contains("only 2/6 known buttons are parented to the container"));

            // The config entry belongs to the shared fixture, so it is restored in finally to keep
            // the other tests' defaults.
            var enabled = _plugin.Entry<bool>("PauseMenuScroll", "Enabled");
            enabled.Value = false;
            try
            {
                page = Menu(170f);
                Assert.Null(Object.FindAnyObjectByType<ScrollRect>());
            }
            finally { enabled.Value = true; }
        }
    }
}
