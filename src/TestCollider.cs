/*
 * Logs each trigger enter and exit involving this object, naming both game objects.
 */
using Assets.Scripts.Items;
using UnityEngine;

public class TestCollider : MonoBehaviour
{
    private void OnTriggerEnter(Collider other)
    {
        Debug.Log($"{other.gameObject} enter {gameObject}");
    }

    private void OnTriggerExit(Collider other)
    {
        Debug.Log($"{other.gameObject} exit {gameObject}");
    }
}
