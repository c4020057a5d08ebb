// Stand-in for Photon PUN 2 (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): one offline room with
// the local player, photon views with owner and controller, RPCs run by method name on this client and
// recorded when they go to others, events recorded when raised and deliverable as another player's.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ExitGames.Client.Photon
{
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public bool Reliability;
    }

    public class EventData
    {
        public byte Code;
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class Player
    {
        internal Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }

        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsLocal => this == PhotonNetwork.LocalPlayer;
        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        internal void Dispatch(EventData ev) => EventReceived?.Invoke(ev);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    /// <summary>
    /// Stand-in only: the offline room's state that a real server would decide (who is master, whether the
    /// client is in a room), what this client sent, and a way to receive an event from another player.
    /// </summary>
    public static class OfflineRoom
    {
        public sealed class SentEvent
        {
            public byte Code;
            public object Content;
            public RaiseEventOptions Options;
            public SendOptions SendOptions;
        }

        public sealed class SentRpc
        {
            public PhotonView View;
            public string MethodName;
            /// <summary>The group it went to, or null when it went to one player.</summary>
            public RpcTarget? Target;
            public Photon.Realtime.Player TargetPlayer;
            public object[] Parameters;
        }

        private static readonly Dictionary<int, Photon.Realtime.Player> s_players = new Dictionary<int, Photon.Realtime.Player>();

        public static bool IsMasterClient { get; set; }
        public static bool InRoom { get; set; } = true;
        public static readonly List<SentEvent> SentEvents = new List<SentEvent>();
        public static readonly List<SentRpc> SentRpcs = new List<SentRpc>();

        /// <summary>The room's player with this actor number (another player joins when first named).</summary>
        public static Photon.Realtime.Player GetPlayer(int actorNumber)
        {
            if (actorNumber <= 0) return null;
            if (!s_players.TryGetValue(actorNumber, out var p))
                s_players[actorNumber] = p = new Photon.Realtime.Player(actorNumber, "Player " + actorNumber);
            return p;
        }

        /// <summary>An event from the given actor arrives, as the server would deliver it.</summary>
        public static void Receive(byte code, object content, int senderActorNumber)
            => PhotonNetwork.NetworkingClient.Dispatch(new EventData { Code = code, CustomData = content, Sender = senderActorNumber });
    }

    public static class PhotonNetwork
    {
        public static AsyncOperation _AsyncLevelLoadingOperation;

        public static readonly LoadBalancingClient NetworkingClient = new LoadBalancingClient();
        public static Photon.Realtime.Player LocalPlayer => OfflineRoom.GetPlayer(1);
        public static bool IsMasterClient => OfflineRoom.IsMasterClient;
        public static bool InRoom => OfflineRoom.InRoom;
        public static bool IsMessageQueueRunning { get; set; } = true;
        public static int SerializationRate { get; set; } = 10;

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom)
            {
                Debug.LogWarning("RaiseEvent() failed. Your event is not being sent! Check if your are in a Room");
                return false;
            }
            // Only recorded in OfflineRoom.SentEvents. Even with ReceiverGroup.All, nothing
            // reaches NetworkingClient.EventReceived, whereas PUN also hands the event back to the
            // sender. OfflineRoom.Receive delivers one.
            OfflineRoom.SentEvents.Add(new OfflineRoom.SentEvent { Code = eventCode, Content = eventContent, Options = raiseEventOptions, SendOptions = sendOptions });
            return true;
        }

        public static void Destroy(GameObject targetGo)
        {
            var view = targetGo != null ? targetGo.GetComponent<PhotonView>() : null;
            if (view == null)
            {
                Debug.LogError("Failed to 'network-remove' GameObject because has no PhotonView components: " + targetGo);
                return;
            }
            Destroy(view);
        }

        public static void Destroy(PhotonView targetView)
        {
            if (targetView == null) return;
            if (!targetView.IsMine && !IsMasterClient)
            {
                Debug.LogError("Failed to 'network-remove' GameObject. Client is neither owner nor MasterClient taking over for owner who left: " + targetView);
                return;
            }
            // Destroys only this client's copy and sends nothing, whereas PUN also removes the
            // object on the other clients.
            UnityEngine.Object.Destroy(targetView.gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadLevel(string levelName)
        {
            IsMessageQueueRunning = false;
            _AsyncLevelLoadingOperation = SceneManager.LoadSceneAsync(levelName);
            _AsyncLevelLoadingOperation.completed += _ => IsMessageQueueRunning = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadLevel(int levelNumber)
        {
            IsMessageQueueRunning = false;
            // Loads the scene whose name is the number's text, whereas PUN loads the scene at that
            // build index.
            _AsyncLevelLoadingOperation = SceneManager.LoadSceneAsync(levelNumber.ToString());
            _AsyncLevelLoadingOperation.completed += _ => IsMessageQueueRunning = true;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private static int s_lastViewId = 1000;

        [NonSerialized] private int m_viewId;
        [NonSerialized] private int m_controllerActorNr;

        /// <summary>Allocated on first use when not set, as a network instantiation allocates one.</summary>
        public int ViewID
        {
            // PUN reads 0 for a view that has no ID yet. Here the getter allocates the next one
            // (1001, 1002, ...), so PhotonView.Find also hands out IDs to the views it compares.
            get => m_viewId != 0 ? m_viewId : (m_viewId = ++s_lastViewId);
            set => m_viewId = value;
        }
        public int OwnerActorNr { get; set; }
        /// <summary>The owner unless a controller was set.</summary>
        public int ControllerActorNr
        {
            get => m_controllerActorNr != 0 ? m_controllerActorNr : OwnerActorNr;
            set => m_controllerActorNr = value;
        }
        public Photon.Realtime.Player Owner => OfflineRoom.GetPlayer(OwnerActorNr);
        /// <summary>Controlled by this client; a view without owner is the master client's.</summary>
        public bool IsMine => ControllerActorNr == 0 ? PhotonNetwork.IsMasterClient : ControllerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;
        public bool isRuntimeInstantiated { get; set; }
        public object[] InstantiationData { get; set; }

        public static PhotonView Find(int viewID)
            => FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault(v => v.ViewID == viewID);

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            OfflineRoom.SentRpcs.Add(new OfflineRoom.SentRpc { View = this, MethodName = methodName, Target = target, Parameters = parameters });
            bool toMe = target switch
            {
                RpcTarget.Others or RpcTarget.OthersBuffered => false,
                RpcTarget.MasterClient => PhotonNetwork.IsMasterClient,
                _ => true,
            };
            if (toMe) Execute(methodName, parameters);
        }

        public void RPC(string methodName, Photon.Realtime.Player targetPlayer, params object[] parameters)
        {
            OfflineRoom.SentRpcs.Add(new OfflineRoom.SentRpc { View = this, MethodName = methodName, TargetPlayer = targetPlayer, Parameters = parameters });
            if (targetPlayer != null && targetPlayer.IsLocal) Execute(methodName, parameters);
        }

        /// <summary>Runs the method of that name on every component of this object that declares it.</summary>
        private void Execute(string methodName, object[] parameters)
        {
            parameters ??= Array.Empty<object>();
            bool found = false;
            foreach (var mb in GetComponents<MonoBehaviour>())
            {
                for (var t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    // Any method with that name and parameter count is called. PUN only calls
                    // methods marked with the PunRPC attribute, but this stub does not check for
                    // it.
                    var m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == methodName && x.GetParameters().Length == parameters.Length);
                    if (m == null) continue;
                    found = true;
                    try
                    {
                        m.Invoke(mb, parameters);
                    }
                    catch (TargetInvocationException e)
                    {
                        ExceptionDispatchInfo.Capture(e.InnerException ?? e).Throw();
                    }
                    break;
                }
            }
            if (!found) Debug.LogError($"PhotonView with ID {ViewID} has no method \"{methodName}\" that takes {parameters.Length} argument(s).");
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }
}
