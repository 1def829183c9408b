// Stand-in support for the multiplayer lobby and the game's player rigs, not a library: every
// player of one lobby lives in this process, with a seat (its own statics), a small id (the host
// has 0), a platform id, a name, and a rig whose head and hands sit in the one shared world.
using Il2CppSLZ.Marrow;
using LabFusion.Player;
using UnityEngine;

namespace Stubs;

public static class Lobby
{
    public sealed class Member
    {
        public Seat Seat;
        public string Name = "";
        public PlayerID PlayerID;
        public GameObject Rig;
        public Transform Head;
        public Hand LeftHand, RightHand;
        public BaseController LeftController, RightController;
        public OpenControllerRig ControllerRig;
    }

    public static readonly List<Member> Members = [];
    /// <summary>The member whose seat is current, or null when the current seat has not joined.</summary>
    public static Member Local => Members.FirstOrDefault(m => m.Seat == Seat.Current);
    public static void Reset() => Members.Clear();

    /// <summary>A player joins: the first one hosts. Their rig stands 2 m from the one before.</summary>
    public static Member Join(Seat seat, ulong platformId, string name)
    {
        var rig = new GameObject("Rig " + name);
        rig.transform.position = new Vector3(2 * Members.Count, 0, 0);
        T Part<T>(string part, Vector3 at) where T : Component, new()
        {
            var go = new GameObject(part);
            go.transform.SetParent(rig.transform, false);
            go.transform.localPosition = at;
            return go.AddComponent<T>();
        }
        var member = new Member
        {
            Seat = seat, Name = name, Rig = rig,
            PlayerID = new PlayerID(platformId, (byte)Members.Count),
            Head = Part<MonoBehaviour>("Head", new Vector3(0, 1.7f, 0)).transform,
            LeftHand = Part<Hand>("LeftHand", new Vector3(-0.25f, 1.2f, 0.3f)),
            RightHand = Part<Hand>("RightHand", new Vector3(0.25f, 1.2f, 0.3f)),
            LeftController = Part<BaseController>("LeftController", Vector3.zero),
            RightController = Part<BaseController>("RightController", Vector3.zero),
            ControllerRig = rig.AddComponent<OpenControllerRig>(),
        };
        Members.Add(member);
        return member;
    }

    /// <summary>A player leaves the lobby; their id stops being valid.</summary>
    public static void Leave(Member member) { Members.Remove(member); UnityEngine.Object.Destroy(member.Rig); }
}
