/*
 * Serializable holder that exposes a single AudioClip in the Inspector.
 */
using UnityEngine;

[System.Serializable]
public class SELDEREXAudio
{
    public AudioClip audioClip;
}
