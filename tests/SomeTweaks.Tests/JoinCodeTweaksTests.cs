/*
 * Tests two join-page tweaks: submitting in the room-code field presses the join button, and the
 * room-code field gets selection and focus. Scene builds a join page with an input field and,
 * unless asked not to, a join button whose clicks are counted in _clicks. One test checks both
 * tweaks, plus a page with no button. The other turns both entries off and expects the game's own
 * behaviour, with the join button selected.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace SomeTweaks.Tests
{
    [Collection("Plugin")]
    public class JoinCodeTweaksTests
    {
        private readonly PluginFixture _plugin;
        public JoinCodeTweaksTests(PluginFixture plugin) { _plugin = plugin; }

        /// <summary>
        /// xUnit creates a new test class instance for each test, so the count starts at 0 in each
        /// test.
        /// </summary>
        private int _clicks;

        private (MainMenuJoinRoomPage page, EventSystem es) Scene(bool withButton = true)
        {
            EngineLoop.LoadScene("Test");
            var es = new GameObject("EventSystem").AddComponent<EventSystem>();
            var page = new GameObject("JoinRoomPage").AddComponent<MainMenuJoinRoomPage>();
            page.roomInput = new GameObject("RoomInput").AddComponent<TMP_InputField>();
            if (withButton)
            {
                page.joinButton = new GameObject("JOIN").AddComponent<Button>();
                page.joinButton.onClick.AddListener(() => _clicks++);
            }
            return (page, es);
        }

        [Fact]
        public void EnterJoinsAndTheRoomInputIsFocusedNextFrame()
        {
            var (page, es) = Scene();
            page.SetupKeyboardMouse();
            Assert.Same(page.roomInput.gameObject, es.currentSelectedGameObject);
            // Selection is cleared so that the refocus after submit can be observed.
            es.SetSelectedGameObject(null);
            page.roomInput.onSubmit.Invoke("ABCDEF");
            Assert.Equal(1, _clicks);
            // Focus is not restored in the same call as the submit, only on the next frame.
            Assert.False(page.roomInput.isFocused);
            EngineLoop.Step();
            Assert.True(page.roomInput.isFocused);
            Assert.Same(page.roomInput.gameObject, es.currentSelectedGameObject);

            (page, _) = Scene(withButton: false);
            Assert.Null(page.GetFirstSelectedGameObject());
            page.SetupKeyboardMouse();
            page.roomInput.onSubmit.Invoke("ABCDEF");
        }

        [Fact]
        public void SwitchedOffLeavesEnterAndFocusAlone()
        {
            var enter = _plugin.Entry<bool>("JoinCode", "EnterToJoin");
            var focus = _plugin.Entry<bool>("JoinCode", "AutoFocusInput");
            enter.Value = focus.Value = false;
            try
            {
                var (page, es) = Scene();
                page.SetupKeyboardMouse();
                // With both entries off, the game selects the join button and not the input field.
                Assert.Same(page.joinButton.gameObject, es.currentSelectedGameObject);
                page.roomInput.onSubmit.Invoke("ABCDEF");
                EngineLoop.Step();
                Assert.Equal(0, _clicks);
                Assert.False(page.roomInput.isFocused);
                Assert.Same(page.joinButton.gameObject, es.currentSelectedGameObject);
            }
            finally { enter.Value = focus.Value = true; }
        }
    }
}
