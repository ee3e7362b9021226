using UnityEngine;

/// <summary>
/// In the example host, slipVelo is the sixth word of each input line.
/// </summary>
public class IRDSWheel : MonoBehaviour
{
    public float slipVelo; //The wheel's slip velocity against the ground, set by the wheel's physics.
}
