/*
 * Rebuilds a list of device buttons: Init first destroys the holder's existing children, then
 * instantiates one prefab button per name and initialises its PopUpIonButton with that name.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

public class PopUpMultipleIons : MonoBehaviour
{
    [SerializeField] private Button buttonPrefab;
    [SerializeField] private Transform buttonHolder;

    public void Init(List<string> ionNames)
    {
        CleanUp();

        foreach (string ion in ionNames)
        {
            var b = Instantiate(buttonPrefab, buttonHolder);
            b.GetComponent<PopUpIonButton>().Init(ion);
        }
    }

    void CleanUp()
    {
        for (int i = 0; i < buttonHolder.transform.childCount; i++)
        {
            Destroy(buttonHolder.transform.GetChild(i).gameObject);
        }
    }
}
