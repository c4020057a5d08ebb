// Stand-in for the game's interface and run state: GUIManager, the emote wheel, screen effects, loading
// screens, localisation, menu pages, the item-use gauge, the ascent display with Ascents, RunSettings and
// GameUtils, achievements and the outfit customization.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DG.Tweening;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zorro.Core;

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public TextMeshProUGUI interactNameText;
    public ScreenVFX sporesWarning;
    public bool photosensitivity;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetSecondaryInteractPrompt(Item item)
        => item != null && item.UIData.hasSecondInteract ? item.UIData.secondaryInteractPrompt : "";
}

[Serializable]
public class EmoteWheelData
{
    public string anim;
}

public class EmoteWheelSlice : MonoBehaviour { }

public class EmoteWheel : MonoBehaviour
{
    public int page;
    public EmoteWheelSlice[] slices = new EmoteWheelSlice[0];
    public EmoteWheelData[] data = new EmoteWheelData[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitWheel() { }
}

/// <summary>A full-screen effect whose material intensity fades in when it starts.</summary>
public class ScreenVFX : MonoBehaviour
{
    private static readonly int IntensityID = Shader.PropertyToID("_Intensity");

    public Renderer renderer;
    public float duration = 0.5f;
    public Tween endTween;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartFX(float photosensitive)
    {
        gameObject.SetActive(true);
        endTween.Kill();
        endTween = null;
        float target = GUIManager.instance != null && GUIManager.instance.photosensitivity ? photosensitive : 1f;
        renderer.material.SetFloat(IntensityID, 0f);
        renderer.material.DOFloat(target, IntensityID, duration);
    }
}

public class LoadingScreen : MonoBehaviour
{
    public enum LoadingScreenType { Basic, Plane }

    public AudioMixer Mixer;
}

/// <summary>Shows a loading screen while its processes run, one load at a time.</summary>
public class LoadingScreenHandler : RetrievableResourceSingleton<LoadingScreenHandler>
{
    public static bool _loading;
    public static bool loading => _loading;

    public LoadingScreen[] loadingScreenPrefabs = new LoadingScreen[0];
    public LoadingScreen _lastActiveLoadingScreen;

    public LoadingScreen GetLoadingScreenPrefab(LoadingScreen.LoadingScreenType type)
        => (int)type < loadingScreenPrefabs.Length ? loadingScreenPrefabs[(int)type] : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(LoadingScreen.LoadingScreenType type, Action runAfter, params IEnumerator[] processes)
    {
        if (_loading) return;
        _loading = true;
        StartCoroutine(LoadingRoutine(type, runAfter, processes, true));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadWithoutDisablingQueue(LoadingScreen.LoadingScreenType type, Action runAfter, params IEnumerator[] processes)
    {
        if (_loading) return;
        _loading = true;
        StartCoroutine(LoadingRoutine(type, runAfter, processes, false));
    }

    private IEnumerator LoadingRoutine(LoadingScreen.LoadingScreenType type, Action runAfter, IEnumerator[] processes, bool disableQueue)
    {
        var prefab = GetLoadingScreenPrefab(type);
        _lastActiveLoadingScreen = prefab != null ? Instantiate(prefab) : new GameObject(type + " LoadingScreen").AddComponent<LoadingScreen>();
        DontDestroyOnLoad(_lastActiveLoadingScreen.gameObject);
        if (disableQueue) PhotonNetwork.IsMessageQueueRunning = false;
        foreach (var process in processes ?? Array.Empty<IEnumerator>())
            if (process != null) yield return process;
        PhotonNetwork.IsMessageQueueRunning = true;
        runAfter?.Invoke();
        if (_lastActiveLoadingScreen != null) Destroy(_lastActiveLoadingScreen.gameObject);
        _loading = false;
    }
}

public class LocalizedText : MonoBehaviour
{
    public enum Language
    {
        English, French, Italian, German, Spanish, SpanishLA, Portuguese, Russian, Ukrainian,
        ChineseSimplified, ChineseTraditional, Japanese, Korean, Polish, Turkish,
    }

    public static Language CURRENT_LANGUAGE;
}

public class MainMenuJoinRoomPage : MonoBehaviour
{
    public TMP_InputField roomInput;
    public Button joinButton;

    /// <summary>Keyboard and mouse start on the page's first selected object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupKeyboardMouse()
    {
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(GetFirstSelectedGameObject());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetFirstSelectedGameObject() => joinButton != null ? joinButton.gameObject : null;
}

public class PauseMenuMainPage : MonoBehaviour
{
    public Button resumeButton;
    public Button m_settingsButton;
    public Button m_quitButton;
    public Button m_accoladesButton;
    public Button m_controllsButton;
    public Button m_inviteButton;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
}

public class UI_UseItemProgress : MonoBehaviour
{
    public Image fill;
    public Image empty;
}

public static class Ascents
{
    public static int _currentAscent;
    public static float fallDamageMultiplier = 1f;
}

public static class RunSettings
{
    public static bool IsCustomRun;
}

/// <summary>Shows the run's ascent on the HUD.</summary>
public class AscentUI : MonoBehaviour
{
    public TextMeshProUGUI text;

    public void Start()
    {
        if (text != null) text.text = RunSettings.IsCustomRun ? "Custom Run" : "Ascent " + Ascents._currentAscent;
    }
}

public class GameUtils : MonoBehaviourPun
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SyncAscent(int ascent)
    {
        Ascents._currentAscent = ascent;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplySerializedRunSettings(bool isCustomRun)
    {
        RunSettings.IsCustomRun = isCustomRun;
    }
}

public class AchievementManager : Singleton<AchievementManager>
{
    public HashSet<int> seenGuidebookPages = new HashSet<int>();

    public void TriggerSeenGuidebookPage(int page) => seenGuidebookPages.Add(page);
}

[Serializable]
public class CustomizationOption
{
    public Material fitMaterial;
}

public class Customization : Singleton<Customization>
{
    public CustomizationOption[] fits = new CustomizationOption[0];
}
