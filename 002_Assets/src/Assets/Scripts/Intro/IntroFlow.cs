/*
 * Steps a first-run intro through a set of page objects, showing one at a time, and hides itself
 * for good once finished. Start reads a PlayerPrefs flag. If the flag is unset, it wires the Next
 * and Prev buttons and shows page 0. NextPage and PreviousPage move currentPageIndex through
 * ShowPage. Stepping past the last page calls EndIntro, which deactivates the object and sets the
 * flag so that later runs skip the intro.
 */
using UnityEngine;
using UnityEngine.UI;

public class IntroFlow : MonoBehaviour
{
    [Header("Pages & Navigation")]
    [SerializeField] GameObject[] pages;
    [SerializeField] Button nextButton;
    [SerializeField] Button prevButton;

    int currentPageIndex = 0;

    void Start()
    {
        // Don't show intro; just disable this GameObject
        if (PlayerPrefs.GetInt("HasSeenIntro", 0) == 1)
        {
            gameObject.SetActive(false);
            return;
        }
        else
        {
            // Setup button listeners
            nextButton.onClick.RemoveAllListeners();
            nextButton.onClick.AddListener(NextPage);

            prevButton.onClick.RemoveAllListeners();
            prevButton.onClick.AddListener(PreviousPage);

            // Show first page
            ShowPage(0);
        }
    }

    void ShowPage(int index)
    {
        // An out-of-range index or an empty page list leaves every page and the Prev button
        // unchanged.
        if (pages == null || pages.Length == 0 || index < 0 || index >= pages.Length)
            return;
        
        // Hide all pages except the selected one
        for (int i = 0; i < pages.Length; i++)
        {
            pages[i].SetActive(i == index);
        }

        currentPageIndex = index;

        // Show/hide Prev button
        prevButton.gameObject.SetActive(currentPageIndex > 0);
    }

    void NextPage()
    {
        int next = currentPageIndex + 1;

        // With 3 pages, Next from index 2 gives 3, which fails this test, so the intro ends
        // instead of showing a page.
        if (next < pages.Length)
        {
            ShowPage(next);
        }
        else
        {
            EndIntro();
        }
    }

    void PreviousPage()
    {
        int prev = currentPageIndex - 1;
        if (prev >= 0)
            ShowPage(prev);
    }

    void EndIntro()
    {
        gameObject.SetActive(false);
        PlayerPrefs.SetInt("HasSeenIntro", 1); // mark as completed
    }
}
