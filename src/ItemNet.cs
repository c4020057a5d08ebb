using Photon.Pun;

namespace SomeTweaks.Features;

/// <summary>
/// Shared helpers for making items disappear for everyone (despawn, explosion, picking up...).
/// </summary>
internal static class ItemNet
{
    // destroys the item for everyone when it is ours (owner) or we are the master client;
    // otherwise takes the item over ourselves and destroys it
    public static void DestroyForEveryone(Item item, bool log, string tag)
    {
        // A missing item or photonView does nothing.
        var view = item != null ? item.photonView : null;
        if (view == null)
        {
            return;
        }
        if (log)
        {
            Plugin.Log.LogInfo($"[{tag}] destroy {item.GetItemName()} (owner: {view.Owner?.NickName}, mine: {view.IsMine})");
        }
        // The owner or the master client can call PhotonNetwork.Destroy directly.
        if (view.IsMine || PhotonNetwork.IsMasterClient)
        {
            PhotonNetwork.Destroy(item.gameObject);
        }
        else
        {
            ForceDestroyForEveryone(view);
        }
    }

    // takes the item over locally (owner and controller set to our own actor nr) and destroys it
    public static void ForceDestroyForEveryone(PhotonView view)
    {
        if (view == null)
        {
            return;
        }
        if (!view.IsMine)
        {
            // Owner and controller are changed only on this client, so the view counts as ours
            // when PhotonNetwork.Destroy runs.
            view.OwnerActorNr = PhotonNetwork.LocalPlayer.ActorNumber;
            view.ControllerActorNr = PhotonNetwork.LocalPlayer.ActorNumber;
        }
        PhotonNetwork.Destroy(view);
    }
}
