/*
 * An empty MonoBehaviour that can be attached but adds no behaviour.
 */
using Fusion;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class StageBillboard : MonoBehaviour
{
}
