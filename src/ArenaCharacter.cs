/*
 * Holds a networked character's synchronized health, shows it in a text label, and removes the
 * character when item effects bring health to zero or below. Health is written through
 * Network_health, which stores the value and calls OnHealthChanged itself when the value differs,
 * so the label refreshes locally as well as through the SyncVar hook on clients. On start, a
 * server instance only shows its health. A client instance waits up to three seconds for ownership
 * and, if owned, makes the main camera's SmoothFollow track this transform. Init passes the match
 * service to the base Init, then sets health and sight range.
 */
using System;

using System.Threading;
using Assets.Scripts.Items;
using Mirror;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;

[JsonObject(MemberSerialization.OptIn)]
public class ArenaCharacter : ArenaObject
{
    [SerializeField] protected TMP_Text _heathText = null!;
    [SerializeField] protected GameObject _muzzle = null!;

    [SyncVar(hook = nameof(OnHealthChanged))]
    [JsonProperty("health")]
    protected float _health;

    /// <summary>
    /// The setter compares the old and new values, so the hook runs only on a real change; setting
    /// 100 when health is already 100 leaves the label untouched.
    /// </summary>
    public float Network_health
    {
        get => _health;
        set
        {
            var oldValue = _health;
            _health = value;
            if (oldValue != value) OnHealthChanged(value, oldValue);
        }
    }

    protected int _sightRange = 5;

    protected int _csFogWarIndex;
    protected Camera _camera = null!;
    protected SmoothFollow _smoothFollow = null!;

    /// <summary>
    /// Hides the inherited name with a JSON-serialized wrapper, so the object name is included in
    /// opt-in serialization and in ToString.
    /// </summary>
    [JsonProperty] protected new string name
    {
        get => base.name;
        set => base.name = value;
    }

    async void Start()
    {
        if (isServer)
        {
            _heathText.text = _health.ToString();
            return;
        }

        // The wait ends on whichever comes first, ownership being granted or a 3000 ms delay, so
        // an object that is never owned stops waiting after three seconds.
        await UniTask.WhenAny(
            UniTask.WaitUntil(() => this.isOwned, PlayerLoopTiming.Update, CancellationToken.None),
            UniTask.Delay(3000)
        );

        // Only the owning client attaches the camera; other clients return here after the timeout.
        if (!isOwned) return;
        _camera = Camera.main;
        _smoothFollow = _camera.GetComponent<SmoothFollow>();
        _smoothFollow.target = transform;
    }

    public virtual async UniTask<ArenaCharacter> Init(NetworkMatchService matchService, float health, int sightRange = 5)
    {
        Init(matchService);
        Network_health = health;
        _sightRange = sightRange;
        return this;
    }

    [Server]
    public void SetItemInfluenceResult(IOnPlayerInfluence playerInfluence)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function '" +
                             "System.Void ArenaCharacter::SetItemInfluenceResult(Assets.Scripts.Items.IOnPlayerInfluence)" +
                             "' called when server was not active");
            return;
        }

        // Adds the influence's DeltaHealth; for example, health 10 with delta -15 gives -5, which
        // triggers the removal below.
        Network_health = _health + playerInfluence.DeltaHealth;
        if (_health <= 0)
        {
            // For a Player, the client connection is closed before the object is destroyed.
            if (this as Player) connectionToClient.Disconnect();
            Destroy(gameObject);
        }
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
    }

    [Client]
    void OnHealthChanged(float newValue, float oldValue)
    {
        if (!NetworkClient.active)
        {
            Debug.LogWarning("[Client] function '" +
                             "System.Void ArenaCharacter::OnHealthChanged(System.Single,System.Single)" +
                             "' called when client was not active");
            return;
        }

        _heathText.text = _health.ToString();
    }

    public override string ToString() => $"{name} health: {_health}";
}
