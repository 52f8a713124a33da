/*
 * Holds per-tube settings such as name, burst count, sMaxT and tMaxT, serializable so the
 * Inspector can edit them.
 */
using UnityEngine;
using TMPro;

[System.Serializable]
public struct TubeData
{
    public string name;
    public int tube;
    public int burstCount;
    public bool isLow;
    public int sMaxT;
    public int tMaxT;
    public int frequency;
    public Color color;

    /// <summary>
    /// If omitted, islow is false and color is new Color(), which has all four channels at zero.
    /// </summary>
    public TubeData(
        string name,
        int tube,
        int burstCount,
        int sMaxT,
        int tMaxT,
        int frequency,
        bool islow = false,
        Color color = new Color()

        )
    {
        this.name = name;
        this.tube = tube;
        this.burstCount = burstCount;
        this.sMaxT = sMaxT;
        this.tMaxT = tMaxT;
        this.frequency = frequency;
        isLow = islow;
        this.color = color;
    }


}
