/*
 * Keeps parked phones floating. Tick takes the current device catalog, forgets devices no longer
 * listed, and calls Hold for each one. Hold records a phone's rigidbodies and their gravity flags,
 * turns gravity off and zeroes motion while the phone is parked and unheld, and restores the
 * recorded gravity once anyone grabs it or it stops being parked. A grabbed phone stays released
 * until its placement number changes.
 */
namespace BravoLia.Telephone;

using BoneLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LabFusion.Entities;
using LabFusion.Player;
using Il2CppSLZ.Marrow;
using UnityEngine;

public sealed class PhoneParking
{
    /// <summary>
    /// Per-device record. Revision is the placement it was built for, Suspended means gravity is
    /// off, and Released means the phone was carried since that placement.
    /// </summary>
    private sealed class State
    {
        public GameObject Body = null!;
        public Rigidbody[] Bodies = [];
        public bool[] OriginalGravity = [];
        public long Revision;
        public bool Suspended;
        public bool Released;
    }

    private static bool Holds(Hand? hand, GameObject body)
    {
        GameObject? held = hand?.m_CurrentAttachedGO;
        // A hand counts as holding when its attached object is the phone, a child of it, or a
        // parent of it.
        return held != null && (held == body || held.transform.IsChildOf(body.transform)
            || body.transform.IsChildOf(held.transform));
    }

    private static bool AnyoneHolds(GameObject body)
    {
        if (Holds(Player.LeftHand, body) || Holds(Player.RightHand, body)) return true;
        foreach (PlayerID? id in PlayerIDManager.PlayerIDs)
        {
            if (id == null || !id.IsValid
                || !NetworkPlayerManager.TryGetPlayer(id.SmallID, out NetworkPlayer player)
                || !player.HasRig) continue;
            if (Holds(player.RigRefs.LeftHand, body) || Holds(player.RigRefs.RightHand, body))
                return true;
        }
        return false;
    }

    private static void Release(State s)
    {
        // Restores the gravity captured for each rigidbody and skips destroyed rigidbodies.
        if (!s.Suspended) return;
        for (int i = 0; i < s.Bodies.Length; i++)
            if (s.Bodies[i] != null) s.Bodies[i].useGravity = s.OriginalGravity[i];
        s.Suspended = false;
    }

    public void Hold(PhoneDeviceInfo d, GameObject? supplied = null)
    {
        if (!states.TryGetValue(d.Device, out State? s))
        {
            if (!d.Parked) return;
            GameObject? body = supplied ?? PhoneDevices.Resolve(d.Device);
            if (body == null) return;
            Il2CppArrayBase<Rigidbody> components =
                body.GetComponentsInChildren<Rigidbody>();
            states[d.Device] = s = new State
            {
                Body = body,
                Bodies = [.. components],
                OriginalGravity = components.Select(rb => rb.useGravity).ToArray(),
                Revision = d.Placement
            };
        }

        // Unity's null check treats a destroyed GameObject as null, so a removed phone drops its
        // state.
        if (s.Body == null)
        {
            states.Remove(d.Device);
            return;
        }

        // A new placement restores gravity first and then recaptures it, so the recorded values
        // are the phone's own flags rather than the suspended false. Example: placed as 5, grabbed
        // (Released), dropped, then placed as 6: Released clears and the phone floats again.
        if (s.Revision != d.Placement)
        {
            Release(s);
            s.Revision = d.Placement;
            s.Released = false;
            s.OriginalGravity = s.Bodies.Select(rb => rb != null && rb.useGravity).ToArray();
        }

        bool carried = !d.Parked || AnyoneHolds(s.Body);
        if (carried)
        {
            Release(s);
            s.Released = true;
            return;
        }
        if (s.Released) return;
        if (s.Suspended)
        {
            foreach (Rigidbody rb in s.Bodies)
                if (rb != null)
                {
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }
            return;
        }
        foreach (Rigidbody rb in s.Bodies)
            if (rb != null)
            {
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.useGravity = false;
            }
        s.Suspended = true;
    }

    public void Tick(IEnumerable<PhoneDeviceInfo> catalog)
    {
        PhoneDeviceInfo[] devices = [.. catalog];
        HashSet<ushort> active = [.. devices.Select(d => d.Device)];
        // ToArray copies the keys so entries can be removed while looping.
        foreach (ushort id in states.Keys.Where(id => !active.Contains(id)).ToArray())
        {
            Release(states[id]);
            states.Remove(id);
        }

        foreach (PhoneDeviceInfo d in devices) Hold(d);
    }

    public void Clear()
    {
        foreach (State state in states.Values) Release(state);
        states.Clear();
    }

    private readonly Dictionary<ushort, State> states = [];
}
