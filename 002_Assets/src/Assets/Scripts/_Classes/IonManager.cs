/*
 * Exposes the most recently awakened instance through a static field and does nothing else.
 */
using UnityEngine;

public class IonManager : MonoBehaviour
{
    public static IonManager instance;

    void Awake()
    {
        instance = this;
    }
}
