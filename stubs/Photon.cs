// Stand-in for the networking: one process plays one client, and whoever drives the game sets the
// room's state. An RPC runs on this client's own copy of the view's GameObject, as one of all.
using System;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool InRoom;
        public static bool IsConnectedAndReady;
        public static bool IsMasterClient;
        public static double Time;
    }

    public enum RpcTarget { All }

    public class PhotonView : MonoBehaviour
    {
        public bool IsMine;
        public int ViewID;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Console.WriteLine($"[RPC] {methodName}({string.Join(", ", parameters)}) to {target}");
            foreach (var component in gameObject.components)
                component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, parameters);
        }
    }
}
