/*
 * Declares a singleton manager for scents that has no members yet.
 */
using UnityEngine;

public class ScentManager : Singleton<ScentManager>
{
   
}
