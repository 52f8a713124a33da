/*
 * Spins the object around Z endlessly, one turn per second, from the rotation saved at Start;
 * StopAnim completes and kills the tween.
 */
using DG.Tweening;
using UnityEngine;

public class ScanningRotate : MonoBehaviour
{
    Tween rotateTween;
    Quaternion rot;

    void Start()
    {
        rot = transform.rotation;
    }

    public void StartAnim()
    {
        transform.rotation = rot;
        rotateTween = transform.DORotate(new Vector3(0, 0, 360), 1f, RotateMode.FastBeyond360).SetLoops(-1);
    }

    public void StopAnim()
    {
        rotateTween.Kill(true);
    }
}
