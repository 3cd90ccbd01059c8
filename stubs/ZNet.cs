// Stand-in for the game's ZNet: this peer's id, its role and the network time.
using System;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    readonly long m_uid = new System.Random().Next(1, int.MaxValue) * 65536L + 1;

    void Awake() => instance = this;

    public static long GetUID() => instance == null ? 0L : instance.m_uid;
    public bool IsServer() => m_isServer;
    public double GetTimeSeconds() => Time.time;
}
