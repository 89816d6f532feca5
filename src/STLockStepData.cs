/*
 * Asset holding one step's frame folder path relative to Resources, a sound clip with its volume,
 * and a frame speed.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Slot/ST Lock Step Data")]
public class STLockStepData : ScriptableObject
{
    [Header("Auto Frame Folder (Resources)")]
    // Resources からの相対パス（例: "1"）
    public string framesFolder;

    public AudioClip se;
    public float frameSpeed = 0.08f;

    [Range(0f, 1f)]
    public float seVolume = 1f;
}
