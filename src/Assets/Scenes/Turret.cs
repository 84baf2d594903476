/*
 * Server-side turret that stays alive for a set time and shoots at enemy characters inside its
 * trigger area. Init stores the settings, waits out the activation delay, then starts two
 * fire-and-forget loops: a lifetime timer and a firing loop. Start waits for initialisation before
 * subscribing to the trigger listener, which adds and removes entries in Targets. The token source
 * created in Start is shared by all loops. It is cancelled on destroy or when the lifetime ends,
 * and that stops every loop.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Assets.Scenes
{
    public class Turret : ArenaCharacter
    {
        private const string ObstacleLayerName = "Obstacle";

        [SerializeField]
        private ColliderTriggerListener _colliderTriggerListener;

        private NetworkItemsController _itemsController;

        private int _timeOfLifeMilliseconds;
        private int _projectileId;

        private int _delayAfterTurretShootMilliseconds;
        private int _delayUntilActivatedMilliseconds;

        private bool _wait;

        private CancellationTokenSource _cts;

        public Assets.Scripts.Items.ArenaObject Target { get; private set; }
        public List<Assets.Scripts.Items.ArenaObject> Targets { get; private set; } = new();

        [Server]
        private async void Start()
        {
            _cts = new();

            if (!isServer)
                return;

            // Continues when Inited becomes true or cancellation is requested; if neither happens
            // within 5000 ms, the delay's continuation throws instead.
            await UniTask.WhenAny(UniTask.WaitUntil(() => Inited), UniTask.WaitUntil(() => _cts.IsCancellationRequested), UniTask.Delay(5000).ContinueWith(() =>
            {
                throw new System.Exception("Turret was not inited somehow");
            }));

            // Unity's overloaded bool check is false once the object has been destroyed, so
            // handlers are not attached to a dead turret.
            if (this)
            {
                _colliderTriggerListener.TriggerEntered += OnTriggerEntered;
                _colliderTriggerListener.TriggerExited += OnTriggerExited;
                // Deactivating and reactivating the listener object lets colliders already inside
                // the trigger be reported again, now that the handlers are attached.
                _colliderTriggerListener.gameObject.SetActive(false);
                _colliderTriggerListener.gameObject.SetActive(true);
            }
        }

        [Server]
        public async UniTask<Turret> Init(NetworkItemsController itemsController, int timeOfLifeMilliseconds, float health, int projectileId, int delayAfterTurretShootMilliseconds, int delayUntilActivatedMilliseconds)
        {
            await base.Init(itemsController.MatchService, health);
            _itemsController = itemsController;

            _timeOfLifeMilliseconds = timeOfLifeMilliseconds;

            _projectileId = projectileId;

            _delayAfterTurretShootMilliseconds = delayAfterTurretShootMilliseconds;
            _delayUntilActivatedMilliseconds = delayUntilActivatedMilliseconds;

            // The lifetime timer and the firing loop start only after this delay, so the lifetime
            // is counted from activation.
            await UniTask.Delay(_delayUntilActivatedMilliseconds);
            WaitForLifeEndedAndDie();

            WaitForTargetAndOpenFire();
            return this;
        }

        [Server]
        private void OnDestroy()
        {
            _cts.Cancel();
        }

        [Server]
        private async void WaitForLifeEndedAndDie()
        {
            // Ends after the lifetime or on cancellation, whichever comes first.
            await UniTask.WhenAny(UniTask.Delay(_timeOfLifeMilliseconds), UniTask.WaitUntil(() => _cts.IsCancellationRequested));

            if (!_cts.Token.IsCancellationRequested)
            {
                await _itemsController.Destroy(gameObject, 0);
                // Cancelling after the destroy also stops the firing loop.
                _cts.Cancel();
            }
        }

        [Server]
        private async void WaitForTargetAndOpenFire()
        {
            while (this != null)
            {
                // _wait stays true during the post-shot delay, so no new target is picked during
                // that delay.
                await UniTask.WaitUntil(() => (Targets.Count != 0 && !_wait) || _cts.IsCancellationRequested);
                if (_cts.IsCancellationRequested)
                    return;

                // Random.Range with ints excludes the upper bound, so with 3 targets the index is
                // 0, 1 or 2.
                Target = Targets[Random.Range(0, Targets.Count)];

                // A destroyed target compares as null, so the list is purged of dead entries and
                // another target is picked on the next pass.
                if (!Target)
                    Targets.RemoveAll(t => t == null);
                else
                {
                    Vector3 toTarget = Target.transform.position - transform.position;

                    // Fires if nothing is hit on the way to the target, or if the first thing hit
                    // is not on the obstacle layer.
                    if (!Physics.Raycast(transform.position, toTarget, out RaycastHit hit, toTarget.magnitude) || hit.collider.gameObject.layer != LayerMask.NameToLayer(ObstacleLayerName))
                    {
                        _wait = true;
                        _itemsController.Fire(this, Target.transform.position, _projectileId);
                        await UniTask.Delay(_delayAfterTurretShootMilliseconds);
                        _wait = false;
                    }
                }
            }
        }

        [Server]
        private void OnTriggerEntered(Collider other)
        {
            // Only characters with a different owner user, and other than this turret's own Owner,
            // become targets.
            if (other.gameObject != null && other.GetComponent<ArenaCharacter>() is ArenaCharacter c && c.OwnerUserId != OwnerUserId && Owner != c)
                Targets.Add(c);
        }

        [Server]
        private void OnTriggerExited(Collider other)
        {
            if (other.gameObject != null && other.GetComponent<ArenaCharacter>() is ArenaCharacter c && c.OwnerUserId != OwnerUserId && Owner != c)
                Targets.Remove(c);
        }
    }
}
