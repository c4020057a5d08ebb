// Stand-in for the game's core library (Zorro.Core singletons, Optionable, binary serialization) and its
// settings UI (Zorro.Settings, Zorro.Settings.UI).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Settings;

namespace Zorro.Core
{
    /// <summary>The scene's one instance, registered when it wakes.</summary>
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }

        private void Awake() => Instance = (T)this;

        private void OnDestroy()
        {
            if (ReferenceEquals(Instance, this)) Instance = null;
        }
    }

    /// <summary>A game asset of which one is loaded; made empty when none is.</summary>
    public abstract class SingletonAsset<T> : UnityEngine.Object where T : SingletonAsset<T>, new()
    {
        private static T s_instance;

        public static T Instance
            => s_instance != null ? s_instance : (s_instance = Resources.FindObjectsOfTypeAll<T>().FirstOrDefault() ?? new T());
    }

    /// <summary>A manager found in the loaded scenes, or created (kept across loads) when first asked for.</summary>
    public class RetrievableResourceSingleton<T> : MonoBehaviour where T : RetrievableResourceSingleton<T>
    {
        private static T s_instance;

        public static T Instance
        {
            get
            {
                if (s_instance != null) return s_instance;
                s_instance = FindAnyObjectByType<T>(FindObjectsInactive.Include);
                if (s_instance == null)
                {
                    var go = new GameObject(typeof(T).Name);
                    DontDestroyOnLoad(go);
                    s_instance = go.AddComponent<T>();
                }
                return s_instance;
            }
        }
    }

    public struct Optionable<T>
    {
        private T m_value;

        public bool IsSome { get; private set; }
        public bool IsNone => !IsSome;
        public T Value => IsSome ? m_value : throw new InvalidOperationException("Optionable has no value");

        public static Optionable<T> Some(T value) => new Optionable<T> { m_value = value, IsSome = true };
        public static Optionable<T> None => default;
    }
}

namespace Zorro.Core.Serizalization
{
    public interface IBinarySerializable
    {
        void Serialize(BinaryWriter writer);

        static byte[] ToManagedArray<T>(T value) where T : IBinarySerializable
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream)) value.Serialize(writer);
            return stream.ToArray();
        }
    }
}

namespace Zorro.Settings
{
    public interface ISettingHandler { }

    public abstract class Setting { }

    public class FloatSetting : Setting
    {
        public enum DisplayType { Default, Percent }

        public float Value;

        public virtual DisplayType GetDisplayType() => DisplayType.Default;

        public void SetValue(float newValue, ISettingHandler handler, bool fromUI) => Value = newValue;
    }
}

namespace Zorro.Settings.UI
{
    public class FloatSettingUI : MonoBehaviour
    {
        public TMP_InputField inputField;
        public Slider slider;
        [NonSerialized] private FloatSetting m_setting;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup(Setting setting, ISettingHandler settingHandler)
        {
            m_setting = setting as FloatSetting;
            if (m_setting == null) return;
            if (slider != null) slider.SetValueWithoutNotify(m_setting.Value);
            if (inputField == null) return;
            inputField.SetTextWithoutNotify(GetFormattedString(m_setting.Value));
            inputField.onValueChanged.AddListener(text =>
            {
                if (!float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out float v)) return;
                m_setting.SetValue(v, settingHandler, true);
                if (slider != null) slider.SetValueWithoutNotify(v);
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetFormattedString(float value)
        {
            if (m_setting != null && m_setting.GetDisplayType() == FloatSetting.DisplayType.Percent)
                return Mathf.RoundToInt(value * 100f) + "%";
            return value.ToString("0", CultureInfo.InvariantCulture);
        }
    }
}
