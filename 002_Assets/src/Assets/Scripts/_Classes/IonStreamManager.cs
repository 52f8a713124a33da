/*
 * Declares a MonoBehaviour type with no members.
 */
using UnityEngine;

class IonStreamManager : MonoBehaviour
{
}
