using System.Collections.Generic;
using UnityEngine;

namespace Skidbladnir;

/// <summary>
/// One falling tick: it bursts where it lands, or after twenty seconds of unfrozen flight.
/// The burst's damage runs on the ship's owner (see ZeppelinBombing.Burst).
/// </summary>
internal class TickBomb : MonoBehaviour
{
    public ZeppelinBombing Ship;
    private bool _done;
    private float _born;

    /// <summary>While set, every live tick and every new one is frozen in place.</summary>
    internal static bool Held;
    /// <summary>Sets the hold on all live ticks; returns how many there are.</summary>
    internal static int SetHeld(bool on)
    {
        Held = on;
        // Destroyed entries are pruned first, so the count covers only existing ticks.
        Live.RemoveAll(t => t == null);
        foreach (TickBomb t in Live)
            t.Freeze(on);
        return Live.Count;
    }

    private Vector3 _vel;
    private Vector3 _spin;
    private bool _frozen;

    private void Freeze(bool on)
    {
        Rigidbody rb = GetComponent<Rigidbody>();
        // A repeated call is a no-op, so a second freeze cannot overwrite the stored velocity with
        // the kinematic zero.
        if (rb == null || _frozen == on)
            return;
        _frozen = on;
        if (on)
        {
            _vel = rb.linearVelocity;
            _spin = rb.angularVelocity;
            rb.isKinematic = true;
            return;
        }
        // Resume with the velocity and spin held at freezing.
        rb.isKinematic = false;
        rb.linearVelocity = _vel;
        rb.angularVelocity = _spin;
    }

    private void Start()
    {
        _born = Time.time;
        Live.Add(this);
        // A tick spawned during a hold freezes at once.
        if (Held)
            Freeze(true);
    }

    private void OnDestroy()
    {
        Live.Remove(this);
    }

    /// <summary>Every live tick.</summary>
    private static readonly List<TickBomb> Live = new List<TickBomb>();

    private void Update()
    {
        if (_frozen)
        {
            // Birth time moves forward by frozen time, so the 20 s limit counts only unfrozen
            // flight.
            _born += Time.deltaTime;
            return;
        }
        if (!_done && Time.time - _born > 20f)
            Explode(transform.position);
    }

    private void OnCollisionEnter(Collision c)
    {
        // Destroy is deferred to the end of the frame, so without this a second contact in the
        // same frame would burst again.
        if (_done)
            return;
        // Contacts with the dropping ship's own colliders never set the tick off.
        if (c.collider != null && Ship != null && c.collider.transform.IsChildOf(Ship.transform))
            return;
        Explode(c.contactCount > 0 ? c.GetContact(0).point : transform.position);
    }

    /// <summary>Bursts at the given point and removes the tick.</summary>
    private void Explode(Vector3 at)
    {
        _done = true;
        if (Ship != null)
            Ship.Burst(at);
        Object.Destroy(gameObject);
    }
}
