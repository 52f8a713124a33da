/*
 * Shows either the portrait or the landscape background and smoke objects, matching the shared
 * Orientation state, whenever ChangeOrientation is called.
 */
using UnityEngine;

public class BgOrientation : MonoBehaviour
{

    [SerializeField] GameObject landscapeBG;
    [SerializeField] GameObject portraitBG;
    [SerializeField] GameObject landscapeSmoke;
    [SerializeField] GameObject portraitSmoke;
    public void ChangeOrientation()
    {
        // The two branches mirror each other, so exactly one background and smoke pair stays
        // active.
        if (Orientation.instance.isPortrait)
        {
            landscapeBG.SetActive(false);
            landscapeSmoke.SetActive(false);
            portraitBG.SetActive(true);
            portraitSmoke.SetActive(true);
        }
        else
        {
            landscapeBG.SetActive(true);
            landscapeSmoke.SetActive(true);
            portraitBG.SetActive(false);
            portraitSmoke.SetActive(false);
        }
    }


}
