// Stand-in for the game's creatures: a mushroom zombie and a bee swarm that chase the nearest living character and hurt it.
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>Controlled by its owner (the spawning client): walks to the nearest living character and hurts it once a second when close; leaves after its lifetime.</summary>
public class Enemy : MonoBehaviourPun
{
    public CharacterAfflictions.STATUSTYPE hurts = CharacterAfflictions.STATUSTYPE.Injury;
    public float speed = 2f, reach = 1.5f, hurtPerHit = 0.05f, lifetime = 120f;
    float nextHit, nextSync;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (!photonView.IsMine) return;
        lifetime -= Time.deltaTime;
        if (lifetime <= 0f) { PhotonNetwork.Destroy(gameObject); return; }
        Character target = Character.AllCharacters.Where(c => c != null && !c.data.dead).OrderBy(c => (c.transform.position - transform.position).sqrMagnitude).FirstOrDefault();
        if (target == null) return;
        Vector3 offset = target.transform.position - transform.position;
        offset.y = 0f;
        if (offset.magnitude > reach) transform.position += offset.normalized * Mathf.Min(offset.magnitude - reach * 0.5f, speed * Time.deltaTime);
        else if (Time.time >= nextHit)
        {
            nextHit = Time.time + 1f;
            target.refs.afflictions.AddStatus(hurts, hurtPerHit, false, true, true, false, false);
        }
        if (Time.unscaledTime >= nextSync) { nextSync = Time.unscaledTime + 0.25f; photonView.RPC("RPC_EnemyPose", RpcTarget.Others, transform.position); }
    }

    [PunRPC]
    void RPC_EnemyPose(Vector3 position) => transform.position = position;
}

public class MushroomZombie : Enemy
{
    void Awake() { hurts = CharacterAfflictions.STATUSTYPE.Injury; speed = 2f; hurtPerHit = 0.05f; lifetime = 120f; }
}

public class BeeSwarm : Enemy
{
    void Awake() { hurts = CharacterAfflictions.STATUSTYPE.Poison; speed = 5f; hurtPerHit = 0.03f; lifetime = 30f; }
}
