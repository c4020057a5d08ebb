// Stand-in for the game's items: Item and its state, the guidebook, instance data and inventory slots, the
// item database, item actions (the Anti-zooka and its sphere in namespace Peak), stuck items, placeables,
// the banana peel and tied balloons.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using DG.Tweening;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

public enum ItemState { Ground, Held, InBackpack }

[Serializable]
public class ItemUIData
{
    public bool hasSecondInteract;
    public string secondaryInteractPrompt = "";
}

[Serializable]
public class ItemInstanceData
{
    public Guid guid;

    public ItemInstanceData(Guid guid)
    {
        this.guid = guid;
    }
}

public static class ItemInstanceDataHandler
{
    private static readonly Dictionary<Guid, ItemInstanceData> s_data = new Dictionary<Guid, ItemInstanceData>();

    public static void AddInstanceData(ItemInstanceData instanceData) => s_data[instanceData.guid] = instanceData;

    public static bool TryGetInstanceData(Guid guid, out ItemInstanceData instanceData) => s_data.TryGetValue(guid, out instanceData);
}

public class Item : MonoBehaviourPun
{
    public static readonly int PROPERTY_INTERACTABLE = Shader.PropertyToID("_Interactable");

    public ushort itemID;
    public Rigidbody rig;
    public Collider[] colliders;
    public ItemState itemState;
    public Character holderCharacter;
    public float progress;
    public int usesLeft;
    public ItemUIData UIData = new ItemUIData();
    public ItemInstanceData data;
    public Action OnSecondaryStarted;

    private void Awake()
    {
        if (rig == null) rig = GetComponent<Rigidbody>();
        if (colliders == null || colliders.Length == 0) colliders = GetComponentsInChildren<Collider>(true);
    }

    public static bool TryGetItemFromCollider(Collider collider, out Item item)
    {
        item = collider != null ? collider.GetComponentInParent<Item>() : null;
        return item != null;
    }

    public string GetItemName() => name;

    public void Move(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
    }

    /// <summary>Called each frame while the secondary use is held: the use's progress grows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ContinueUseSecondary()
    {
        progress += Time.deltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetItemInstanceDataRPC(ItemInstanceData instanceData)
    {
        data = instanceData;
    }
}

/// <summary>The guidebook, or a single page of it, drawing its page spreads through a render camera.</summary>
public class Guidebook : Item
{
    public static readonly int BASETEX = Shader.PropertyToID("_BaseTexture");

    public bool isSinglePage;
    public bool isOpen;
    public int pageFlag;
    public Collider coll;
    public Camera renderCamera;
    public RenderTexture guidebookRenderTexture;
    public Transform bookTransform;
    public Component canvasScaler;
    public List<GameObject> pageSpreads = new List<GameObject>();
    public int currentPageSet;
    public Renderer[] pageRenderers = new Renderer[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleGuidebook_RPC(bool open)
    {
        isOpen = open;
        if (!isSinglePage)
        {
            UpdatePageDisplay();
            return;
        }
        if (coll != null) coll.enabled = !open;
        if (open)
        {
            OpenSinglePage();
        }
        else if (bookTransform != null)
        {
            bookTransform.DOLocalMove(Vector3.zero, 0.25f);
            bookTransform.DOLocalRotate(Vector3.zero, 0.25f, RotateMode.Fast);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FlipPage_RPC(int newPageSet)
    {
        currentPageSet = Mathf.Clamp(newPageSet, 0, Mathf.Max(0, pageSpreads.Count - 1));
        UpdatePageDisplay();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenSinglePage() => RenderPages();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePageDisplay() => RenderPages();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisable()
    {
        if (renderCamera != null) renderCamera.enabled = false;
    }

    private void RenderPages()
    {
        for (int i = 0; i < pageSpreads.Count; i++)
            if (pageSpreads[i] != null) pageSpreads[i].SetActive(i == currentPageSet);
        if (renderCamera == null || guidebookRenderTexture == null) return;
        renderCamera.targetTexture = guidebookRenderTexture;
        renderCamera.Render();
        foreach (var r in pageRenderers)
            if (r != null) r.material.SetTexture(BASETEX, guidebookRenderTexture);
    }
}

public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();
}

public class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;

    public ItemSlot(byte slotID)
    {
        itemSlotID = slotID;
    }

    public bool IsEmpty() => prefab == null;

    public void SetItem(Item itemPrefab, ItemInstanceData instanceData)
    {
        prefab = itemPrefab;
        data = instanceData;
    }
}

/// <summary>The whole inventory as sent to the other clients: per slot the item id (or none) and its data id.</summary>
public struct InventorySyncData : IBinarySerializable
{
    private readonly ItemSlot[] m_slots;

    public InventorySyncData(ItemSlot[] slots, ItemSlot backpackSlot, ItemSlot tempFullSlot)
    {
        m_slots = new ItemSlot[slots.Length + 2];
        slots.CopyTo(m_slots, 0);
        m_slots[slots.Length] = backpackSlot;
        m_slots[slots.Length + 1] = tempFullSlot;
    }

    public void Serialize(BinaryWriter writer)
    {
        writer.Write((byte)m_slots.Length);
        foreach (var slot in m_slots)
        {
            bool empty = slot == null || slot.IsEmpty();
            writer.Write(empty ? ushort.MaxValue : slot.prefab.itemID);
            writer.Write((empty || slot.data == null ? Guid.Empty : slot.data.guid).ToByteArray());
        }
    }
}

public class StickyItemComponent : MonoBehaviour
{
    public static List<StickyItemComponent> ALL_STUCK_ITEMS = new List<StickyItemComponent>();

    public Item item;
    public Character stuckToCharacter;

    private void Awake()
    {
        if (item == null) item = GetComponent<Item>();
    }

    private void OnEnable() => ALL_STUCK_ITEMS.Add(this);

    private void OnDisable() => ALL_STUCK_ITEMS.Remove(this);
}

public class HandVisual : MonoBehaviour { }

public class Constructable : MonoBehaviour
{
    public GameObject constructedPrefab;
}

public class ClimbingSpikeComponent : MonoBehaviour
{
    public GameObject hammeredVersionPrefab;
}

/// <summary>Something an item does when used; it belongs to the item on its object.</summary>
public class ItemAction : MonoBehaviour
{
    public Item item;

    private void Awake()
    {
        if (item == null) item = GetComponent<Item>();
    }
}

/// <summary>Spends one use of the item.</summary>
public class Action_ReduceUses : ItemAction
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RunAction()
    {
        if (item != null && item.usesLeft > 0) item.usesLeft--;
    }
}

public class BananaPeel : MonoBehaviour
{
    private const float SlipSeconds = 2f;

    /// <summary>The character of that view slips and falls.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_TriggerBanana(int viewID)
    {
        var view = PhotonView.Find(viewID);
        var character = view != null ? view.GetComponent<Character>() : null;
        if (character == null) return;
        character.data.fallSeconds = SlipSeconds;
        character.data.currentRagdollControll = 0f;
    }
}

public class TiedBalloon : MonoBehaviourPun
{
    public Rigidbody rb;
    [NonSerialized] private Character m_tiedTo;

    /// <summary>Ties the balloon to the character of that view.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Init(int characterViewID)
    {
        if (rb == null) rb = GetComponent<Rigidbody>();
        var view = PhotonView.Find(characterViewID);
        m_tiedTo = view != null ? view.GetComponent<Character>() : null;
        var balloons = m_tiedTo != null ? m_tiedTo.refs.balloons : null;
        if (balloons != null && !balloons.tiedBalloons.Contains(this)) balloons.tiedBalloons.Add(this);
    }

    public void Pop()
    {
        if (m_tiedTo != null && m_tiedTo.refs.balloons != null) m_tiedTo.refs.balloons.tiedBalloons.Remove(this);
        Destroy(gameObject);
    }
}

namespace Peak
{
    public class Action_Antizooka : ItemAction
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable() { }

        /// <summary>The owner fires for everyone.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RunAction()
        {
            if (item != null && item.photonView != null && item.photonView.IsMine)
                item.photonView.RPC(nameof(RPCA_Shoot), RpcTarget.All);
        }

        public void RPCA_Shoot() { }
    }

    /// <summary>Aims from the ray origin along the camera each frame and spawns its prefab where the aim lands.</summary>
    public class Action_RaycastSpawnSomething : ItemAction
    {
        public GameObject prefabToSpawn;
        public Transform rayOrigin;
        public float maxDistance = 50f;
        public float backOffFromHitDistance = 1f;
        public bool hitRecentRaycast;
        public RaycastHit raycastResult;

        private Vector3 Direction => MainCamera.instance != null ? MainCamera.instance.transform.forward : rayOrigin.forward;

        private void Update()
        {
            if (rayOrigin != null)
                hitRecentRaycast = Physics.Raycast(rayOrigin.position, Direction, out raycastResult, maxDistance);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RunAction()
        {
            if (prefabToSpawn == null || rayOrigin == null) return;
            var dir = Direction;
            var pos = hitRecentRaycast
                ? raycastResult.point - dir * backOffFromHitDistance
                : rayOrigin.position + dir * (maxDistance - backOffFromHitDistance);
            Instantiate(prefabToSpawn, pos, Quaternion.identity);
        }
    }

    /// <summary>Scales its object up along the curve, to endScale.</summary>
    public class GrowOverTime : MonoBehaviour
    {
        public float endScale = 1f;
        public AnimationCurve scaleCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.5f, 1f));
        [NonSerialized] private float m_time;

        private void Update()
        {
            m_time += Time.deltaTime;
            transform.localScale = Vector3.one * (endScale * scaleCurve.Evaluate(m_time));
        }
    }

    public class AntiSphere : MonoBehaviour { }
}
