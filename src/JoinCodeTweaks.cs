using System.Collections;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SomeTweaks.Features;

/// <summary>
/// Quality of life on the Join with Code screen: the room input is focused right away and
/// pressing Enter while typing the room code joins the room (like the JOIN button).
/// </summary>
[HarmonyPatch]
public static class JoinCodeTweaks
{
    private const string Section = "JoinCode";

    private static ConfigEntry<bool> s_enterToJoin;
    private static ConfigEntry<bool> s_autoFocusInput;

    public static void Init(ConfigFile config, Harmony harmony)
    {
        s_enterToJoin = config.Bind(Section, "EnterToJoin", true,
            "On the Join with Code screen, pressing Enter after typing the room code joins the room.");
        s_autoFocusInput = config.Bind(Section, "AutoFocusInput", true,
            "Puts the cursor in the room code field as soon as the Join with Code screen opens.");
        // PatchAll on this type applies only the two attribute-marked postfixes.
        harmony.PatchAll(typeof(JoinCodeTweaks));
    }

    [HarmonyPatch(typeof(MainMenuJoinRoomPage), "SetupKeyboardMouse")]
    [HarmonyPostfix]
    private static void SetupKeyboardMousePostfix(MainMenuJoinRoomPage __instance)
    {
        // the room input field fires onSubmit when Enter is pressed while it has focus;
        // a submit event is then sent to the JOIN button
        __instance.roomInput.onSubmit.AddListener(_ =>
        {
            if (s_enterToJoin.Value && __instance.joinButton != null)
            {
                // Sending submit to the button works like pressing it from the keyboard while it
                // is selected.
                ExecuteEvents.Execute(__instance.joinButton.gameObject, new BaseEventData(EventSystem.current), ExecuteEvents.submitHandler);
            }
        });
        if (s_autoFocusInput.Value)
        {
            // the page's first-selected logic runs after this method; focus on the next frame
            __instance.StartCoroutine(FocusNextFrame(__instance));
        }
    }

    // GetFirstSelectedGameObject returns the first room button when rooms are listed; when focus auto-select
    // is on, the room input has priority
    [HarmonyPatch(typeof(MainMenuJoinRoomPage), "GetFirstSelectedGameObject")]
    [HarmonyPostfix]
    private static void GetFirstSelectedGameObjectPostfix(MainMenuJoinRoomPage __instance, ref GameObject __result)
    {
        // Only a non-null result is replaced, so a page with nothing to select keeps null. The
        // input must also be active.
        if (s_autoFocusInput.Value && __result != null && __instance.roomInput != null &&
            __instance.roomInput.gameObject.activeInHierarchy)
        {
            __result = __instance.roomInput.gameObject;
        }
    }

    private static IEnumerator FocusNextFrame(MainMenuJoinRoomPage page)
    {
        // Wait one frame.
        yield return null;
        // The page may have been destroyed or hidden during that frame.
        if (page == null || page.roomInput == null || !page.roomInput.gameObject.activeInHierarchy)
        {
            yield break;
        }
        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(page.roomInput.gameObject);
        }
        // Selecting the field alone does not place the text caret. ActivateInputField starts text
        // entry.
        page.roomInput.ActivateInputField();
    }
}
